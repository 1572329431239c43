/*
 * Refreshes a local data file from a configured URL. When the file already exists, its MD5 is
 * added to the URL so the server can send a short reply instead of new data. A download under 100
 * characters is taken as that reply and ends the run. Otherwise the gzip download is unpacked to a
 * temporary path, copied over the destination, and the temporary files are removed. Any exception
 * is printed and, when enabled, mailed over SMTP.
 */
using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace UpdateMaxMindGeoIpFile
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                var destination = ConfigurationManager.AppSettings["FileDestination"];
                var downloadDestination = ConfigurationManager.AppSettings["DownloadDestination"];
                var unzipDestination = ConfigurationManager.AppSettings["UnzipDestination"];
                var url = ConfigurationManager.AppSettings["MaxMindUrl"];
                if (File.Exists(destination))
                {
                    // The hash is joined with "&", so the configured URL must already carry a
                    // query string; it is lowercase hex as built by GetMd5HashFromFile.
                    url += "&md5=" + GetMd5HashFromFile(destination);
                }

                var client = new WebClient();
                client.DownloadFile(url, downloadDestination);
                var response = File.ReadAllText(downloadDestination);
                // Length counts decoded characters; on a short reply the old file stays as it is
                // and the downloaded reply is not deleted.
                if (response.Length < 100) 
                {
                    Console.WriteLine("MaxMind response too small. Probably no update available response");
                    return;
                }

                UnzipFile(downloadDestination,unzipDestination);
                try
                {
                    // If the overwrite copy throws, the code waits one second and tries a move of
                    // the unpacked file instead; an exception there goes to the outer handler.
                    File.Copy(unzipDestination,destination,true);
                    File.Delete(unzipDestination);
                }
                catch
                {
                    Thread.Sleep(1000);
                    File.Move(unzipDestination, destination);
                }
                // Reached only after the destination was replaced, so any earlier failure leaves
                // the download on disk.
                File.Delete(downloadDestination);
            }
            catch (Exception e)
            {
                // Any failure, including a config value that is missing, is reported by email when
                // that is enabled, then printed; a mail that can't be sent is skipped.
                try
                {
                    SendEmail("MaxMind GeoIP.dat file update failed: " + e.Message);
                }
                catch
                {
                }
                Console.WriteLine("MaxMind GeoIP.dat file update failed: " + e.Message);
                return;
            }
            Console.WriteLine("MaxMind GeoIP.dat file updated");
        }

        private static void SendEmail(string message)
        {
            var sendMailOnFailure = ConfigurationManager.AppSettings["SendMailOnFailure"];
            // Only the exact string "true" enables mail; a missing setting or "True" sends
            // nothing.
            if(sendMailOnFailure == "true")
            {
                var host = ConfigurationManager.AppSettings["SmtpHost"];
                var fromDisplayName = ConfigurationManager.AppSettings["EmailFrom"];
                var toAddress = ConfigurationManager.AppSettings["EmailToAddress"];
                MailMessage mail = new MailMessage();
                mail.From = new MailAddress("maxmindupdater@mailer.example",fromDisplayName);
                mail.To.Add(new MailAddress(toAddress));
                // The failure text is used as both subject and body.
                mail.Subject = message;
                mail.Body = message;
                SmtpClient client = new SmtpClient(host);                
                client.Send(mail);
            }
        }

        static void UnzipFile(string sourceFile, string targetFile)
        {
			using (var originalFileStream = File.OpenRead(sourceFile))
			{
				// The target is created or truncated before decompression starts, so a bad archive
				// can leave a partial file at the unzip path.
				using (var decompressedFileStream = File.Create(targetFile))
				{
					using (var decompressionStream = new GZipStream(originalFileStream, CompressionMode.Decompress))
					{
						decompressionStream.CopyTo(decompressedFileStream);
					}
				}
			}
        }

        static string GetMd5HashFromFile(string fileName)
        {
            FileStream file = File.OpenRead(fileName);
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] hash = md5.ComputeHash(file);
            file.Close();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // "x2" gives two lowercase hex digits per byte, so the 16-byte MD5 becomes 32
                // characters, e.g. byte 0x0A becomes "0a".
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
