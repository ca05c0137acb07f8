#!/usr/bin/env python3
"""
Stand-in for Calletec's update feed on this machine (a local stand-in, not the real feed): a small
HTTP server that answers what the About screen's update check reads from the feed folder.

  /releases.<channel>.json               Velopack's release list for the channel (linux, win, ...):
                                         empty, so an installed copy reads "up to date"; with
                                         --offer VERSION it lists one full package of that version.
  /calletec-release-index.<platform>.json the release index the gate proves an offer against.
  /calletec-release-index.<platform>.json.sig
                                         its signature. This stand-in holds no signing key, so the
                                         signature is not a valid one and an offered update is refused
                                         by the gate ("could not be proved genuine"): the checks stay.
  /<package>.nupkg                       a placeholder package (a few bytes).

Point the app at it: CALLETEC_UPDATE_FEED_URL=http://127.0.0.1:8794/
Start: python3 stubs/update-feed/update_feed_stub.py [--port 8794] [--offer 9.9.9]
"""
import argparse, base64, hashlib, json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PACKAGE_ID = "dradedor"
PLACEHOLDER = b"stand-in package\n"


def package_name(version):
    return f"{PACKAGE_ID}-{version}-full.nupkg"


def make_handler(offer):
    class Handler(BaseHTTPRequestHandler):
        def _send(self, status, body, kind="application/json"):
            self.send_response(status)
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            if self.command != "HEAD":
                self.wfile.write(body)

        def do_HEAD(self):
            self.do_GET()

        def do_GET(self):
            path = self.path.split("?", 1)[0].lstrip("/")
            if path.startswith("releases.") and path.endswith(".json"):
                assets = []
                if offer:
                    assets.append({
                        "PackageId": PACKAGE_ID, "Version": offer, "Type": "Full",
                        "FileName": package_name(offer),
                        "SHA1": hashlib.sha1(PLACEHOLDER).hexdigest().upper(),
                        "SHA256": hashlib.sha256(PLACEHOLDER).hexdigest().upper(),
                        "Size": len(PLACEHOLDER), "NotesMarkdown": "", "NotesHtml": "",
                    })
                return self._send(200, json.dumps({"Assets": assets}).encode())
            if path.startswith("calletec-release-index.") and path.endswith(".json"):
                platform = path[len("calletec-release-index."):-len(".json")]
                packages = [] if not offer else [{
                    "file": package_name(offer), "platform": platform, "type": "full",
                    "version": offer, "sha256": hashlib.sha256(PLACEHOLDER).hexdigest(),
                }]
                return self._send(200, json.dumps({"version": offer or "", "minimumVersion": "", "packages": packages}).encode())
            if path.startswith("calletec-release-index.") and path.endswith(".json.sig"):
                return self._send(200, base64.b64encode(b"\0" * 64), "text/plain")
            if offer and path == package_name(offer):
                return self._send(200, PLACEHOLDER, "application/octet-stream")
            return self._send(404, b'{"error":"not found"}')

        def log_message(self, fmt, *args):
            pass

    return Handler


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--port", type=int, default=8794)
    parser.add_argument("--offer", default=None, help="a newer version to list (unsigned: the gate refuses it)")
    args = parser.parse_args()
    ThreadingHTTPServer(("127.0.0.1", args.port), make_handler(args.offer)).serve_forever()


if __name__ == "__main__":
    main()
