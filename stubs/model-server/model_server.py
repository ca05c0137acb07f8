#!/usr/bin/env python3
"""Stand-in for the model hosts (huggingface.co, github.com raw files, downloads.calletec.example,
...), which can't be reached here: a local file server the setup's model downloads are pointed at.

Start:  python3 stubs/model-server/model_server.py --root DIR [--port 8794]
App:    CALLETEC_MODEL_MIRROR_URL=http://127.0.0.1:8794/

With the setting, each model's address https://<host>/<path> becomes
http://127.0.0.1:8794/<host>/<path>, and this server answers it from DIR/<host>/<path>. It serves the
bytes it has (GET and HEAD, with a single byte Range for a resumed transfer) and 404s what it has
not; the app checks every file's length and SHA-256 against its registry as it would for the real
host, so a file that is not the published one is refused there.
"""
import argparse
import os
import re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit


class Handler(BaseHTTPRequestHandler):
    root = "."

    def _file(self):
        path = unquote(urlsplit(self.path).path).lstrip("/")
        full = os.path.realpath(os.path.join(self.root, path))
        if not full.startswith(os.path.realpath(self.root) + os.sep) or not os.path.isfile(full):
            return None
        return full

    def _answer(self, body):
        full = self._file()
        if full is None:
            self.send_error(404, "Not Found")
            return
        size = os.path.getsize(full)
        start, end = 0, size - 1
        ranged = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", ""))
        if ranged:
            start = int(ranged.group(1))
            end = int(ranged.group(2)) if ranged.group(2) else size - 1
            if start >= size:
                self.send_response(416)
                self.send_header("Content-Range", f"bytes */{size}")
                self.end_headers()
                return
            end = min(end, size - 1)
            self.send_response(206)
            self.send_header("Content-Range", f"bytes {start}-{end}/{size}")
        else:
            self.send_response(200)
        self.send_header("Accept-Ranges", "bytes")
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(end - start + 1))
        self.end_headers()
        if body:
            with open(full, "rb") as f:
                f.seek(start)
                left = end - start + 1
                while left > 0:
                    chunk = f.read(min(1 << 20, left))
                    if not chunk:
                        break
                    self.wfile.write(chunk)
                    left -= len(chunk)

    def do_GET(self):
        self._answer(True)

    def do_HEAD(self):
        self._answer(False)


def main():
    parser = argparse.ArgumentParser(description="Local stand-in for the model hosts.")
    parser.add_argument("--root", required=True, help="folder holding <host>/<path> files")
    parser.add_argument("--port", type=int, default=8794)
    args = parser.parse_args()
    Handler.root = os.path.abspath(args.root)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"model host stand-in on http://127.0.0.1:{args.port}/ serving {Handler.root}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
