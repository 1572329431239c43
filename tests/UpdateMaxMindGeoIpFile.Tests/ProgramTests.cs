/*
 * End-to-end tests of the GeoIP updater. Each test instance gets a temp folder holding 4096 random
 * bytes, and a python3 script serves those bytes on a free port. Run copies the exe into the
 * folder with a rewritten copy of its config, runs it and returns its trimmed standard output.
 * Tests check that output, the resulting GeoIP.dat and, on failure, mail caught by an in-process
 * SMTP server. Dispose kills the script and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MimeKit;
using netDumbster.smtp;
using Xunit;

namespace UpdateMaxMindGeoIpFile.Tests
{
    // Runs the built exe under mono in a folder of its own, with the shipped settings pointed at the stand-in.
    public class ProgramTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly byte[] served = RandomNumberGenerator.GetBytes(4096);
        private readonly int serverPort = FreePort();
        private readonly Process server;
        private readonly string geoIp;

        public ProgramTests()
        {
            geoIp = InFolder("GeoIP.dat");
            File.WriteAllBytes(InFolder("served.dat"), served);
            server = Start("python3", Built("maxmind_update_server.py"), serverPort.ToString(), InFolder("served.dat"));
            // Blocks until the script prints its first line, so the updater never runs before the
            // server is ready; the line itself is discarded.
            server.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
            Directory.Delete(folder, true);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UpdateReplacesMissingOrOutdatedFile(bool outdatedFileExists)
        {
            if (outdatedFileExists)
            {
                // The first 100 served bytes make GeoIP.dat exist but differ from what the server
                // returns.
                File.WriteAllBytes(geoIp, served.Take(100).ToArray());
            }

            Assert.Equal("MaxMind GeoIP.dat file updated", Run(serverPort));
            Assert.Equal(served, File.ReadAllBytes(geoIp));
            // The updater's intermediate .gz and .unzipped files must be gone after a successful
            // update.
            Assert.False(File.Exists(InFolder("GeoIP.dat.gz")));
            Assert.False(File.Exists(InFolder("GeoIP.dat.unzipped")));
        }

        [Fact]
        public void NoUpdateLeavesCurrentFileUnchanged()
        {
            File.WriteAllBytes(geoIp, served);
            var written = File.GetLastWriteTimeUtc(geoIp);

            // When the local file already matches, the updater is expected to skip the update, so
            // the file's write time must stay the same.
            Assert.Equal("MaxMind response too small. Probably no update available response", Run(serverPort));
            Assert.Equal(written, File.GetLastWriteTimeUtc(geoIp));
        }

        /// <summary>
        /// Only lowercase "true" yields one mail and "True" yields none, so the switch is compared
        /// case-sensitively.
        /// </summary>
        [Theory]
        [InlineData("true", 1)]
        [InlineData("True", 0)]
        public void FailureIsMailedOnlyWhenSwitchIsExactlyTrue(string sendMailOnFailure, int mails)
        {
            using var smtp = SimpleSmtpServer.Start(FreePort());

            // A fresh free port with nothing listening on it makes the download fail.
            var output = Run(FreePort(), sendMailOnFailure, smtp.Configuration.Port);

            Assert.StartsWith("MaxMind GeoIP.dat file update failed: ", output);
            Assert.Equal(mails, smtp.ReceivedEmailCount);
            if (mails == 1)
            {
                var mail = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(smtp.ReceivedEmail[0].Data)));
                Assert.Equal(output, mail.Subject);
                Assert.Equal(output, mail.TextBody.Trim());
                Assert.Equal("\"MaxMind updater\" <maxmindupdater@mailer.example>", mail.From.ToString());
                Assert.Equal("admin@example.com", mail.To.ToString());
            }
        }

        private string Run(int updatePort, string sendMailOnFailure = "false", int smtpPort = 2525)
        {
            // File.Copy without overwrite throws if the exe is already present, so Run works once
            // per test instance.
            File.Copy(Built("UpdateMaxMindGeoIpFile.exe"), InFolder("UpdateMaxMindGeoIpFile.exe"));
            // Each Replace rewrites every occurrence of its text in the shipped config; text that
            // is absent leaves that setting as shipped.
            var config = File.ReadAllText(Built("UpdateMaxMindGeoIpFile.exe.config"))
                .Replace(":8080/", $":{updatePort}/")
                .Replace("\"false\"", $"\"{sendMailOnFailure}\"")
                .Replace("\"2525\"", $"\"{smtpPort}\"");
            File.WriteAllText(InFolder("UpdateMaxMindGeoIpFile.exe.config"), config);
            var program = Start("mono", InFolder("UpdateMaxMindGeoIpFile.exe"));
            // Reading all output before WaitForExit keeps a full pipe buffer from stalling the
            // child.
            var output = program.StandardOutput.ReadToEnd().Trim();
            program.WaitForExit();
            return output;
        }

        private string InFolder(string name) => Path.Combine(folder, name);

        private static string Built(string name) => Path.Combine(AppContext.BaseDirectory, name);

        private Process Start(string fileName, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = folder, RedirectStandardOutput = true };
            return Process.Start(startInfo)!;
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port, which is released again, so another
            // process could take it before use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
