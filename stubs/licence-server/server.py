#!/usr/bin/env python3
"""Stand-in for the licence activation server (a Keygen-style API, version 1.7).

The real server can't be had here. This one answers on this machine only and refuses every key:
validate-key says the key is unknown (code NOT_FOUND), and every other route answers 404 with a
JSON:API error. It never makes a machine, a licence file or a certificate.

Start:  python3 stubs/licence-server/server.py [port]        (default port 8731)
Point the app at it:  CALLETEC_ACTIVATION_URL=http://127.0.0.1:8731
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Refusing(BaseHTTPRequestHandler):
    def _answer(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/vnd.api+json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def _refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        if self.path.split("?")[0].endswith("/licenses/actions/validate-key"):
            self._answer(200, {"data": None, "meta": {"valid": False, "code": "NOT_FOUND",
                                                      "detail": "does not exist"}})
        else:
            self._answer(404, {"errors": [{"title": "Not found", "code": "NOT_FOUND",
                                           "detail": "The requested resource was not found"}]})

    do_GET = do_POST = do_DELETE = do_PUT = do_PATCH = _refuse

    def log_message(self, fmt, *args):
        sys.stderr.write("licence-server stand-in: " + fmt % args + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8731
    ThreadingHTTPServer(("127.0.0.1", port), Refusing).serve_forever()
