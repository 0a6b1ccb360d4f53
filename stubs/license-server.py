#!/usr/bin/env python3
"""Stand-in for the HomePhoto licence server, which can't be had here.

It refuses every request: any method, any path answers 403 with a JSON body
{"error": "..."}, the shape the server reads its reasons from. So the server
stays on Free, mail codes are never sent and setup ends at the refusal.

    python3 stubs/license-server.py --port 8790

Point the server at it with "LicenseServer": "http://127.0.0.1:8790" in settings.json.
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Refuse(BaseHTTPRequestHandler):
    def refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        body = json.dumps({"error": "licence server stand-in: request refused"}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_DELETE = refuse

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8790)
    args = parser.parse_args()
    ThreadingHTTPServer(("127.0.0.1", args.port), Refuse).serve_forever()
