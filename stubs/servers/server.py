#!/usr/bin/env python3
"""Stand-in for the vendor's update server and its error-report server, on this machine.

Usage: server.py DATA_DIR [PORT]   (port 80 by default; both host names point at 127.0.0.1)

DATA_DIR/latest_version.txt holds the newest version, its message and its download link, one a
line (written with the program's own version 3.3 when missing). A version check is answered with
messageID 1 and that message and link when the newest version is above the one asked about, else
with messageID 0. Each posted error report is kept as DATA_DIR/reports/report-N.xml.
"""
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs
from xml.sax.saxutils import escape

DATA = sys.argv[1]
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 80


def newest():
    path = os.path.join(DATA, "latest_version.txt")
    if not os.path.exists(path):
        with open(path, "w") as f:
            f.write("3.3\nTuneAid 3.3\nhttp://www.vendor.example/download/TuneAid.exe\n")
    with open(path) as f:
        return (f.read().splitlines() + ["", "", ""])[:3]


def version_tuple(text):
    return tuple(int(part) for part in text.strip().split(".") if part.isdigit())


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8", "replace")
        if self.path.endswith("/check_version.php"):
            asked = parse_qs(body).get("version", ["0"])[0]
            version, message, url = newest()
            newer = version_tuple(version) > version_tuple(asked)
            answer = "<PrivaZa><messageID>%d</messageID><message>%s</message><downloadURL>%s</downloadURL></PrivaZa>" % (
                1 if newer else 0, escape(message if newer else ""), escape(url if newer else ""))
        elif self.path.endswith("/logs_reports.php"):
            reports = os.path.join(DATA, "reports")
            os.makedirs(reports, exist_ok=True)
            number = len(os.listdir(reports)) + 1
            with open(os.path.join(reports, "report-%d.xml" % number), "w") as f:
                f.write(parse_qs(body).get("xmlData", [""])[0])
            answer = "OK"
        else:
            self.send_error(404)
            return
        data = answer.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/xml")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    os.makedirs(DATA, exist_ok=True)
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
