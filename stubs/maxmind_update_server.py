#!/usr/bin/env python3
"""Stand-in for MaxMind's GeoIP update server. Usage: maxmind_update_server.py PORT DATABASE_FILE
Serves DATABASE_FILE, read at each GET, gzip-compressed on 127.0.0.1:PORT, or a short "no update"
text when the md5 query value is its MD5. No licence key is checked."""
import gzip
import hashlib
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse

port, database = int(sys.argv[1]), sys.argv[2]


class UpdateHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        with open(database, "rb") as f:
            data = f.read()
        md5 = parse_qs(urlparse(self.path).query).get("md5", [""])[0]
        body = b"No new updates available\n" if md5 == hashlib.md5(data).hexdigest() else gzip.compress(data)
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = HTTPServer(("127.0.0.1", port), UpdateHandler)
print(f"Serving {database} on http://127.0.0.1:{port}/", flush=True)
server.serve_forever()
