#!/usr/bin/env python3
"""
Stand-in for the Hostinger sign-in (OAuth) on this machine (a local stand-in, not Hostinger): a
small HTTP server for the four calls the desktop's Hostinger connect makes, plus the withdraw flag.

  POST /api/external/v1/oauth-server/register      dynamic client registration -> {client_id}
  GET  /api/external/v1/oauth-server/authorize     "signs in" at once and redirects to the
                                                    redirect_uri with ?code=...&state=... (PKCE S256)
  POST /api/external/v1/oauth-server/token         code + code_verifier -> {access_token, refresh_token, expires_in}
  POST /api/external/v1/oauth-server/token/revoke  forgets the token
  GET  /flags/hostinger-withdraw.json              {"withdrawn": false} (--withdrawn to flip)

A code is good once, for the client and redirect it was issued to, and only with the verifier
whose S256 matches the challenge; anything else is refused with 400 invalid_grant.

Point the app at it: CALLETEC_HOSTINGER_AUTH_URL=http://127.0.0.1:8793
Start: python3 stubs/hostinger/hostinger_signin_stub.py [--port 8793]
"""
import argparse, base64, hashlib, json, secrets, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs, urlencode

LOCK = threading.Lock()
CLIENTS, CODES, TOKENS = {}, {}, set()
ARGS = None
BASE = "/api/external/v1/oauth-server/"


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        if not ARGS.quiet:
            super().log_message(fmt, *args)

    def answer(self, status, body=None, location=None):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(status)
        if location:
            self.send_header("Location", location)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def form(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode()
        if "json" in (self.headers.get("Content-Type") or ""):
            return json.loads(raw or "{}")
        return {k: v[0] for k, v in parse_qs(raw).items()}

    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/flags/hostinger-withdraw.json":
            return self.answer(200, {"withdrawn": ARGS.withdrawn})
        if url.path == BASE + "authorize":
            with LOCK:
                client = CLIENTS.get(query.get("client_id"))
                if client is None or query.get("redirect_uri") not in client["redirect_uris"]:
                    return self.answer(400, {"error": "invalid_client"})
                if query.get("code_challenge_method") != "S256" or not query.get("code_challenge"):
                    return self.answer(400, {"error": "invalid_request"})
                code = secrets.token_urlsafe(16)
                CODES[code] = {"client": query["client_id"], "redirect": query["redirect_uri"], "challenge": query["code_challenge"]}
            target = query["redirect_uri"] + "?" + urlencode({"code": code, "state": query.get("state", "")})
            return self.answer(302, location=target)
        return self.answer(404, {"error": "not_found"})

    def do_POST(self):
        path = urlparse(self.path).path
        body = self.form()
        with LOCK:
            if path == BASE + "register":
                client_id = "stub-" + secrets.token_hex(6)
                CLIENTS[client_id] = {"redirect_uris": body.get("redirect_uris") or []}
                return self.answer(201, {"client_id": client_id})
            if path == BASE + "token":
                issued = CODES.pop(body.get("code", ""), None)
                verifier = body.get("code_verifier", "")
                challenge = base64.urlsafe_b64encode(hashlib.sha256(verifier.encode()).digest()).rstrip(b"=").decode()
                if (issued is None or issued["client"] != body.get("client_id")
                        or issued["redirect"] != body.get("redirect_uri") or issued["challenge"] != challenge):
                    return self.answer(400, {"error": "invalid_grant"})
                token = "hst_" + secrets.token_hex(16)
                TOKENS.add(token)
                return self.answer(200, {"access_token": token, "refresh_token": "hsr_" + secrets.token_hex(16),
                                         "expires_in": 3600, "token_type": "Bearer"})
            if path == BASE + "token/revoke":
                TOKENS.discard(body.get("token", ""))
                return self.answer(200, {})
        return self.answer(404, {"error": "not_found"})


def main():
    global ARGS
    parser = argparse.ArgumentParser(description="Local stand-in for the Hostinger sign-in.")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8793)
    parser.add_argument("--withdrawn", action="store_true")
    parser.add_argument("--quiet", action="store_true")
    ARGS = parser.parse_args()
    server = ThreadingHTTPServer((ARGS.host, ARGS.port), Handler)
    print("Hostinger sign-in stand-in on http://%s:%d" % (ARGS.host, ARGS.port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
