#!/usr/bin/env python3
"""
Stand-in for the Calletec Cloud control plane on this machine (a local stand-in, not the
service): a small HTTP server answering the calls the desktop's cloud clients make.

  Sign-in   POST /v1/auth/email/start {email, installId} -> a matching code and a handle;
            POST /v1/auth/email/finish {handle} -> 202 until the link is "followed"
            (GET /stub/follow?handle=..., the link printed in place of a mail, or --auto-follow),
            then {bearer, account}
  Account   GET /v1/account/allowance, POST /v1/account/credit-checkout (a link only:
            nothing is ever marked paid), GET /v1/cloud/home-region, GET /v1/cloud/connection-country,
            POST /v1/account/notify {email, event} (409 unless it is the signed-in address, 429 after
            --mail-limit mails; a sent mail is printed, never delivered)
  Catalogue GET /v1/catalog/tiers, GET /v1/catalog/islands/{id}
  Jobs      POST /v1/jobs, GET /v1/jobs/{id}, POST /v1/jobs/{id}/{complete,cancel,inputs-ready,artifacts},
            GET /v1/jobs/{id}/result?handle=..., POST /v1/cloud/quote, GET /v1/cloud/estimate,
            GET /v1/cloud/train-lanes, GET /v1/cloud/shared-model-cache (404: none)
            PUT /upload/{job}/{n}  (the presigned upload URLs it hands out)

Every /v1 call but sign-in needs "Authorization: Bearer <token>": the --bearer given, or one it
handed out at sign-in; any other is refused with 401. A job is queued, then running, then
"succeeded" after --job-seconds; its credits are reserved at start and taken when it ends.
A render's result is a picture made by the backend stand-in (stubs/backend/render.py) from the
likeness the app put to its upload URL and the input's prompt, seed, width and height (run by
$CALLETEC_RENDER_PYTHON, else this python: it needs Pillow and numpy), served as <handle>.png;
any other job's result is its input echoed (or what --backend CMD prints given the input on stdin).

Point the app at it: CALLETEC_SECURE_CLOUD_BASE_URL=http://127.0.0.1:8791 and
CALLETEC_SECURE_CLOUD_BEARER_TOKEN=<the --bearer> (a non-plane host never gets a stored bearer).
Start: python3 stubs/calletec-cloud/calletec_cloud_stub.py [--port 8791] [--credits 20]
"""
import argparse, json, os, subprocess, sys, tempfile, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

LOCK = threading.Lock()
STATE = {"bearers": set(), "pending": {}, "jobs": {}, "credits": 20.0, "reserved": 0.0, "uploads": {}, "keys": {}, "accounts": {}, "mails": []}
ARGS = None
TIERS = [{"tierId": "basic", "displayName": "Basic", "pricePerJobUsd": 1.5},
         {"tierId": "standard", "displayName": "Standard", "pricePerJobUsd": 3.0},
         {"tierId": "premium", "displayName": "Premium", "pricePerJobUsd": 6.0}]
PRICE = {"basic": 1.5, "standard": 3.0, "premium": 6.0}
RENDER = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "backend", "render.py")
UPLOADS = tempfile.mkdtemp(prefix="calletec-cloud-stub-")


def job_view(job):
    elapsed = time.time() - job["created"]
    if job["state"] in ("queued", "running") and job.get("inputsReady", True):
        if elapsed >= ARGS.job_seconds:
            settle(job)
        elif elapsed >= ARGS.job_seconds / 3:
            job["state"] = "running"
    view = {k: job[k] for k in ("id", "state", "kind", "reservedCredits")}
    for name in ("terminalReason", "resultHandle"):
        if name in job:
            view[name] = job[name]
    view["progressAtMs"] = int(elapsed * 1000)
    view["awaitingDelivery"] = job["state"] == "succeeded" and not job.get("delivered", False)
    view["likenessUploadUrl"] = "http://%s:%d/upload/%s/likeness" % (ARGS.host, ARGS.port, job["id"])
    view["photographsUploadUrl"] = "http://%s:%d/upload/%s/photographs" % (ARGS.host, ARGS.port, job["id"])
    return view


def render(job):
    """The picture the backend stand-in makes from the uploaded likeness and the input's parameters."""
    params = (job["input"] or {}).get("parameters") or {}
    likeness = STATE["uploads"].get(job["id"] + "/likeness")
    if not likeness:
        raise RuntimeError("no likeness was uploaded")
    out = tempfile.mkdtemp(dir=UPLOADS)
    # The stand-in renderer only checks that its model files exist: the likeness stands in for them.
    done = subprocess.run([os.environ.get("CALLETEC_RENDER_PYTHON") or sys.executable, RENDER, "--dit", likeness, "--vae", likeness, "--text-encoder", likeness,
                           "--lora", likeness, "--prompt", params.get("prompt") or "", "--seed", str(params.get("seed") or 0),
                           "--width", str(params.get("width") or 1024), "--height", str(params.get("height") or 1024),
                           "--out-dir", out, "--manifest", os.path.join(out, "manifest.json")], capture_output=True, timeout=600)
    if done.returncode != 0:
        raise RuntimeError(done.stderr.decode(errors="replace").strip() or "render failed")
    with open(os.path.join(out, "manifest.json"), encoding="utf-8") as f:
        with open(json.load(f)[0]["path"], "rb") as picture:
            return picture.read()


def settle(job):
    try:
        if job["kind"] == "render" and not ARGS.backend:
            job["result"] = render(job)
            job["resultName"] = "result-" + job["id"] + ".png"
        elif ARGS.backend:
            done = subprocess.run(ARGS.backend, shell=True, input=json.dumps(job["input"]), capture_output=True, timeout=600)
            if done.returncode != 0:
                raise RuntimeError(done.stderr.decode(errors="replace").strip() or "backend failed")
            job["result"] = done.stdout
        else:
            job["result"] = json.dumps({"echo": job["input"], "stub": "calletec-cloud"}).encode()
        job["state"] = "succeeded"
        job["resultHandle"] = "result-" + job["id"]
    except Exception as failure:
        job["state"] = "failed"
        job["terminalReason"] = str(failure)
    STATE["reserved"] -= job["reservedCredits"]
    if job["state"] == "succeeded":
        STATE["credits"] -= job["reservedCredits"]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        if not ARGS.quiet:
            super().log_message(fmt, *args)

    def answer(self, status, body=None, raw=None, name=None):
        data = raw if raw is not None else (b"" if body is None else json.dumps(body).encode())
        self.send_response(status)
        self.send_header("Content-Type", "application/octet-stream" if raw is not None else "application/json")
        if name:
            self.send_header("Content-Disposition", 'attachment; filename="%s"' % name)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def read(self):
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length else b""

    def json_body(self):
        raw = self.read()
        return json.loads(raw) if raw.strip() else {}

    def signed_in(self):
        header = self.headers.get("Authorization") or ""
        return header.startswith("Bearer ") and header[7:].strip() in STATE["bearers"]

    def route(self, method):
        url = urlparse(self.path)
        parts = [p for p in url.path.split("/") if p]
        query = parse_qs(url.query)
        with LOCK:
            if parts[:1] == ["stub"] and parts[1:] == ["follow"]:
                handle = (query.get("handle") or [""])[0]
                if handle in STATE["pending"]:
                    STATE["pending"][handle]["followed"] = True
                    return self.answer(200, {"followed": True})
                return self.answer(404, {"detail": "No such sign-in."})
            if parts[:1] == ["upload"] and method == "PUT":
                path = os.path.join(UPLOADS, "-".join(parts[1:]))
                with open(path, "wb") as f:
                    f.write(self.read())
                STATE["uploads"]["/".join(parts[1:])] = path
                return self.answer(200, {})
            if parts[:3] == ["v1", "auth", "email"]:
                return self.sign_in(parts[3:], self.json_body())
            if parts[:1] != ["v1"]:
                return self.answer(404, {"detail": "No such route."})
            if not self.signed_in():
                return self.answer(401, {"detail": "The sign-in was not recognised."})
            return self.plane(method, parts[1:], query)

    def sign_in(self, parts, body):
        if parts == ["start"]:
            email = (body.get("email") or "").strip()
            if "@" not in email:
                return self.answer(422, {"detail": "That is not an e-mail address."})
            handle = uuid.uuid4().hex
            STATE["pending"][handle] = {"email": email, "followed": ARGS.auto_follow, "expires": time.time() + 900}
            # The e-mailed link, printed in place of a mail.
            print("sign-in link to %s: http://%s:%d/stub/follow?handle=%s" % (email, ARGS.host, ARGS.port, handle), flush=True)
            return self.answer(200, {"handle": handle, "matchingCode": handle[:6].upper(),
                                     "expiresAt": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime(time.time() + 900)),
                                     "intervalSeconds": 2, "installId": body.get("installId") or ""})
        if parts == ["finish"]:
            pending = STATE["pending"].get(body.get("handle") or "")
            if pending is None:
                return self.answer(403, {"detail": "No such sign-in."})
            if time.time() > pending["expires"]:
                return self.answer(410, {"detail": "The link expired."})
            if not pending["followed"]:
                return self.answer(202, {"state": "waiting"})
            bearer = "cc_" + uuid.uuid4().hex
            STATE["bearers"].add(bearer)
            STATE["accounts"][bearer] = pending["email"]
            STATE["pending"].pop(body["handle"])
            return self.answer(200, {"bearer": bearer, "account": pending["email"]})
        return self.answer(404, {"detail": "No such route."})

    def plane(self, method, parts, query):
        jobs = STATE["jobs"]
        if parts == ["account", "allowance"]:
            return self.answer(200, {"availableCredits": round(STATE["credits"] - STATE["reserved"], 4),
                                     "reservedCredits": round(STATE["reserved"], 4), "listPriceUsd": 1.0})
        if parts == ["account", "credit-checkout"] and method == "POST":
            return self.answer(200, {"url": "http://%s:%d/checkout/%s" % (ARGS.host, ARGS.port, uuid.uuid4().hex)})
        if parts == ["account", "notify"] and method == "POST":
            body = self.json_body()
            bearer = (self.headers.get("Authorization") or "")[7:].strip()
            account = STATE["accounts"].get(bearer)
            email = (body.get("email") or "").strip()
            if account is None or email.lower() != account.lower():
                return self.answer(409, {"detail": "That is not the address of the signed-in account."})
            if len(STATE["mails"]) >= ARGS.mail_limit:
                return self.answer(429, {"detail": "No more mails for now."})
            STATE["mails"].append({"to": email, "event": body.get("event")})
            print("mail to %s: %s" % (email, body.get("event")), flush=True)
            return self.answer(200, {"sent": True})
        if parts == ["cloud", "home-region"]:
            return self.answer(200, {"region": ARGS.region})
        if parts == ["cloud", "connection-country"]:
            return self.answer(200, {"country": ARGS.country})
        if parts == ["cloud", "shared-model-cache"]:
            return self.answer(404, {"detail": "No shared model cache."})
        if parts == ["cloud", "train-lanes"]:
            return self.answer(200, {"standardCredits": PRICE["standard"], "fastCredits": PRICE["premium"]})
        if parts == ["cloud", "estimate"]:
            return self.answer(200, {"label": "stand-in", "medianMs": ARGS.job_seconds * 1000, "p90Ms": ARGS.job_seconds * 1500})
        if parts == ["cloud", "quote"] and method == "POST":
            body = self.json_body()
            return self.answer(200, {"credits": PRICE.get(body.get("tier"), PRICE["basic"])})
        if parts == ["catalog", "tiers"]:
            return self.answer(200, {"tiers": TIERS})
        if parts[:2] == ["catalog", "islands"] and len(parts) == 3:
            return self.answer(200, {"islandId": parts[2], "island": {
                "localPathAvailable": True, "allowsParallel": False, "maxWidth": 1,
                "options": [{"rowId": t["tierId"], "qualityLabel": t["displayName"], "speedLabel": "standard",
                             "place": "cloud", "tierId": t["tierId"], "pricePerJobUsd": t["pricePerJobUsd"]} for t in TIERS]}})
        if parts == ["jobs"] and method == "POST":
            key = self.headers.get("Idempotency-Key")
            if key and key in STATE["keys"]:
                return self.answer(200, job_view(jobs[STATE["keys"][key]]))
            body = self.json_body()
            price = PRICE.get(body.get("tier"), PRICE["basic"])
            if STATE["credits"] - STATE["reserved"] < price:
                return self.answer(402, {"detail": "Not enough credits for this job."})
            job = {"id": uuid.uuid4().hex, "state": "queued", "kind": body.get("kind") or "", "input": body.get("input"),
                   "reservedCredits": price, "created": time.time(), "inputsReady": body.get("kind") != "train-pipeline"}
            STATE["reserved"] += price
            jobs[job["id"]] = job
            if key:
                STATE["keys"][key] = job["id"]
            return self.answer(200, job_view(job))
        if parts[:1] == ["jobs"] and len(parts) >= 2:
            job = jobs.get(parts[1])
            if job is None:
                return self.answer(404, {"detail": "No such job."})
            action = parts[2] if len(parts) > 2 else None
            if action is None and method == "GET":
                return self.answer(200, job_view(job))
            if action == "inputs-ready" and method == "POST":
                job["inputsReady"] = True
                job["created"] = time.time()
                return self.answer(200, job_view(job))
            if action == "cancel" and method == "POST":
                if job["state"] in ("queued", "running"):
                    job["state"] = "cancelled"
                    job["terminalReason"] = "cancelled"
                    STATE["reserved"] -= job["reservedCredits"]
                return self.answer(200, job_view(job))
            if action == "complete" and method == "POST":
                job["delivered"] = True
                return self.answer(200, job_view(job))
            if action == "artifacts" and method == "POST":
                files = self.json_body().get("files") or []
                return self.answer(200, {"uploadUrls": ["http://%s:%d/upload/%s/%d" % (ARGS.host, ARGS.port, job["id"], i)
                                                        for i, _ in enumerate(files)]})
            if action == "result" and method == "GET":
                job_view(job)
                if job["state"] != "succeeded":
                    return self.answer(409, {"detail": "The job has no result yet."})
                return self.answer(200, raw=job["result"], name=job.get("resultName", job["resultHandle"] + ".json"))
        return self.answer(404, {"detail": "No such route."})

    def do_GET(self): self.route("GET")
    def do_POST(self): self.route("POST")
    def do_PUT(self): self.route("PUT")


def main():
    global ARGS
    parser = argparse.ArgumentParser(description="Local stand-in for the Calletec Cloud control plane.")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8791)
    parser.add_argument("--bearer", default=os.environ.get("CALLETEC_CLOUD_STUB_BEARER", "cc_stub_bearer"))
    parser.add_argument("--credits", type=float, default=20.0)
    parser.add_argument("--job-seconds", type=float, default=8.0)
    parser.add_argument("--region", default="europe")
    parser.add_argument("--country", default="DE")
    parser.add_argument("--auto-follow", action="store_true", help="treat every e-mailed link as followed at once")
    parser.add_argument("--backend", default=os.environ.get("CALLETEC_CLOUD_STUB_BACKEND"))
    parser.add_argument("--mail-limit", type=int, default=50)
    parser.add_argument("--quiet", action="store_true")
    ARGS = parser.parse_args()
    STATE["credits"] = ARGS.credits
    STATE["bearers"].add(ARGS.bearer)
    server = ThreadingHTTPServer((ARGS.host, ARGS.port), Handler)
    print("Calletec Cloud stand-in on http://%s:%d" % (ARGS.host, ARGS.port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
