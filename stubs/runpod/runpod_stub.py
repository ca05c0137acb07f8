#!/usr/bin/env python3
"""
Stand-in for RunPod on this machine (a local stand-in, not RunPod): a small HTTP server that
answers the control-plane, data-plane and S3-free calls Calletec's RunPod clients make, from what
it was sent. Nothing here rents a card.

  Control plane  /v2/...            catalog/gpus, catalog/datacenters, serverless (list, create,
                                    read, update, delete, workers), networkvolumes, billing/serverless,
                                    user/balance
  Data plane     /data/{endpoint}/  run, runsync, status/{id}, cancel/{id}, retry/{id}, purge-queue, health
  Volume S3      /s3/{dc}/{volume}/{key}  PUT, GET (with Range), HEAD, DELETE objects; GET /s3/{dc}/{volume}/
                                    answers for a volume made in that data centre. The request must be
                                    signed with the S3 key id given by --s3-key-id (the signature itself
                                    is not checked).

Keys: every call carries "Authorization: Bearer <key>". The account key (full access) and the run
key (data plane only) are the ones given with --account-key / --run-key (or RUNPOD_STUB_ACCOUNT_KEY /
RUNPOD_STUB_RUN_KEY); any other key is refused with 401, the run key on the control plane with 403.

Jobs move IN_QUEUE -> IN_PROGRESS -> COMPLETED over --job-seconds; the output echoes the input
(or, with --backend CMD, is the JSON CMD prints when given the input on stdin). Each completed job
lowers the balance (GET /v2/user/balance) by its run time at the card's flex rate.

Point the app at it:
  CALLETEC_RUNPOD_CONTROL_URL=http://127.0.0.1:8790/v2/
  CALLETEC_RUNPOD_DATA_URL=http://127.0.0.1:8790/data/
  CALLETEC_RUNPOD_S3_URL=http://127.0.0.1:8790/s3/{dc}/
Start: python3 stubs/runpod/runpod_stub.py [--port 8790] [--balance 25]
"""
import argparse, json, os, subprocess, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs, unquote

LOCK = threading.Lock()
STATE = {"endpoints": {}, "volumes": {}, "jobs": {}, "balance": 25.0, "spent": [], "objects": {}}
ARGS = None

GPUS = [
    {"id": "NVIDIA RTX A6000", "name": "RTX A6000", "pool": "ADA_48_PRO", "manufacturer": "Nvidia", "memory": 48,
     "secure": True, "community": True, "price": {"flex": 0.85, "active": 0.68},
     "maxCount": {"serverless": 1}, "availability": "HIGH",
     "dataCenters": [{"id": "EU-RO-1", "name": "Romania", "availability": "HIGH"}],
     "cudaVersions": [{"version": "13.0", "available": True}]},
    {"id": "NVIDIA GeForce RTX 4090", "name": "RTX 4090", "pool": "ADA_24", "manufacturer": "Nvidia", "memory": 24,
     "secure": True, "community": True, "price": {"flex": 0.69, "active": 0.55},
     "maxCount": {"serverless": 1}, "availability": "MEDIUM",
     "dataCenters": [{"id": "EU-RO-1", "name": "Romania", "availability": "MEDIUM"}],
     "cudaVersions": [{"version": "13.0", "available": True}]},
]
DATA_CENTERS = [
    {"id": "EU-RO-1", "name": "Romania", "region": "EUROPE", "globalNetwork": True, "networkVolumeTypes": ["STANDARD"]},
    {"id": "US-TX-3", "name": "Texas", "region": "NORTH_AMERICA", "globalNetwork": False, "networkVolumeTypes": []},
]


def rate_of(endpoint):
    pools = (endpoint.get("gpu") or {}).get("pools") or []
    for gpu in GPUS:
        if gpu["pool"] in pools:
            return gpu["price"]["flex"]
    return GPUS[0]["price"]["flex"]


def job_view(job):
    now = time.time()
    elapsed = now - job["created"]
    state = job["status"]
    if state in ("IN_QUEUE", "IN_PROGRESS"):
        if elapsed >= ARGS.job_seconds:
            finish(job, now)
            state = job["status"]
        elif elapsed >= ARGS.job_seconds / 3:
            state = job["status"] = "IN_PROGRESS"
    view = {"id": job["id"], "status": job["status"], "delayTime": int(min(elapsed, ARGS.job_seconds / 3) * 1000)}
    if job["status"] in ("COMPLETED", "FAILED"):
        view["executionTime"] = int(job.get("execution", 0) * 1000)
        if "output" in job:
            view["output"] = job["output"]
        if "error" in job:
            view["error"] = job["error"]
    return view


def finish(job, now):
    execution = max(0.0, now - job["created"] - ARGS.job_seconds / 3)
    job["execution"] = execution
    try:
        if ARGS.backend:
            done = subprocess.run(ARGS.backend, shell=True, input=json.dumps(job["input"]), capture_output=True, text=True, timeout=600)
            if done.returncode != 0:
                raise RuntimeError(done.stderr.strip() or "backend exited %d" % done.returncode)
            job["output"] = json.loads(done.stdout or "null")
        else:
            job["output"] = {"echo": job["input"], "stub": "runpod"}
        job["status"] = "COMPLETED"
    except Exception as failure:  # the backend's failure is the job's
        job["status"] = "FAILED"
        job["error"] = str(failure)
    cost = round(execution / 3600.0 * job["rate"], 6)
    STATE["balance"] = round(STATE["balance"] - cost, 6)
    STATE["spent"].append({"endpoint": job["endpoint"], "at": now, "amount": cost})


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        if not ARGS.quiet:
            super().log_message(fmt, *args)

    def answer(self, status, body=None):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        return json.loads(raw) if raw.strip() else None

    def key_plane(self):
        header = self.headers.get("Authorization") or ""
        key = header[7:].strip() if header.startswith("Bearer ") else ""
        if key and key == ARGS.account_key:
            return "account"
        if key and key == ARGS.run_key:
            return "run"
        return None

    def s3(self, method, parts, raw_path):
        header = self.headers.get("Authorization") or ""
        if ("Credential=%s/" % ARGS.s3_key_id) not in header:
            return self.answer(403, {"detail": "The S3 key was not recognised."})
        dc, volume = parts[0].lower(), parts[1] if len(parts) > 1 else ""
        known = STATE["volumes"].get(volume)
        if known is None or (known.get("dataCenter") or "").lower() != dc:
            return self.answer(404, {"detail": "No such bucket."})
        key = "/".join(parts[2:])
        objects = STATE["objects"]
        if not key:
            return self.answer(200, {"name": volume})
        name = volume + "/" + key
        if method == "PUT":
            objects[name] = self.rfile.read(int(self.headers.get("Content-Length") or 0))
            return self.answer(200, {})
        if name not in objects:
            if method == "HEAD":
                self.send_response(404); self.send_header("Content-Length", "0"); self.end_headers()
                return
            return self.answer(404, {"detail": "No such key."})
        data = objects[name]
        if method == "DELETE":
            del objects[name]
            self.send_response(204); self.send_header("Content-Length", "0"); self.end_headers()
            return
        if method == "HEAD":
            self.send_response(200); self.send_header("Content-Length", str(len(data))); self.end_headers()
            return
        wanted = self.headers.get("Range")
        status = 200
        if wanted and wanted.startswith("bytes="):
            first, _, last = wanted[6:].partition("-")
            start = int(first or 0)
            if start >= len(data) and len(data) > 0:
                self.send_response(416); self.send_header("Content-Length", "0"); self.end_headers()
                return
            end = int(last) if last else len(data) - 1
            data, status = data[start:end + 1], 206
        self.send_response(status)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def route(self, method):
        url = urlparse(self.path)
        parts = [p for p in url.path.split("/") if p]
        query = parse_qs(url.query)
        if parts[:1] == ["s3"]:
            with LOCK:
                return self.s3(method, [unquote(p) for p in parts[1:]], url.path)
        who = self.key_plane()
        if who is None:
            return self.answer(401, {"detail": "The API key was not recognised.", "status": 401, "title": "Unauthorized"})
        with LOCK:
            if parts[:1] == ["v2"]:
                if who != "account":
                    return self.answer(403, {"detail": "This key may not use the management API.", "status": 403})
                return self.control(method, parts[1:], query)
            if parts[:1] == ["data"] and len(parts) >= 3:
                return self.data(method, parts[1], parts[2:])
        return self.answer(404, {"detail": "No such route."})

    def control(self, method, parts, query):
        if parts == ["catalog", "gpus"] and method == "GET":
            return self.answer(200, {"gpus": GPUS})
        if parts == ["catalog", "datacenters"] and method == "GET":
            return self.answer(200, {"dataCenters": DATA_CENTERS})
        if parts == ["user", "balance"] and method == "GET":
            return self.answer(200, {"balance": STATE["balance"], "currency": "USD"})
        if parts == ["billing", "serverless"] and method == "GET":
            wanted = (query.get("serverlessId") or [None])[0]
            records = [{"startTime": time.strftime("%Y-%m-%dT%H:00:00.000Z", time.gmtime(s["at"])),
                        "endTime": time.strftime("%Y-%m-%dT%H:59:59.999Z", time.gmtime(s["at"])),
                        "totalAmount": s["amount"], "gpuAmount": s["amount"], "cpuAmount": 0, "diskAmount": 0, "feeAmount": 0,
                        "serverlessId": s["endpoint"]} for s in STATE["spent"] if not wanted or s["endpoint"] == wanted]
            return self.answer(200, {"records": records, "metadata": None})
        if parts[:1] == ["serverless"]:
            return self.serverless(method, parts[1:])
        if parts[:1] == ["networkvolumes"]:
            if method == "GET" and len(parts) == 1:
                return self.answer(200, {"networkVolumes": list(STATE["volumes"].values())})
            if method == "POST" and len(parts) == 1:
                asked = self.body() or {}
                if not any(dc["id"] == asked.get("dataCenter") and dc["networkVolumeTypes"] for dc in DATA_CENTERS):
                    return self.answer(400, {"detail": "That data centre holds no network volumes."})
                volume = {"id": uuid.uuid4().hex[:10], "name": asked.get("name", ""), "size": asked.get("size", 10),
                          "dataCenter": asked.get("dataCenter"), "type": "STANDARD"}
                STATE["volumes"][volume["id"]] = volume
                return self.answer(200, volume)
            if method == "DELETE" and len(parts) == 2:
                return self.answer(200, {}) if STATE["volumes"].pop(parts[1], None) else self.answer(404, {"detail": "No such volume."})
        return self.answer(404, {"detail": "No such route."})

    def serverless(self, method, parts):
        endpoints = STATE["endpoints"]
        if not parts:
            if method == "GET":
                return self.answer(200, {"endpoints": list(endpoints.values()), "pagination": {"hasNextPage": False}})
            if method == "POST":
                asked = self.body() or {}
                eid = uuid.uuid4().hex[:12]
                base = "/data/%s/" % eid
                endpoint = dict(asked, id=eid, createdAt=time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime()),
                                requestUrls={k: base + v for k, v in (("run", "run"), ("runSync", "runsync"), ("status", "status"),
                                             ("stream", "stream"), ("cancel", "cancel"), ("retry", "retry"),
                                             ("purgeQueue", "purge-queue"), ("health", "health"))})
                endpoint.setdefault("workers", {"min": 0, "max": 1})
                endpoint.setdefault("scaling", {"type": "QUEUE_DELAY"})
                endpoint.setdefault("gpu", {"pools": []})
                endpoints[eid] = endpoint
                return self.answer(200, endpoint)
        endpoint = endpoints.get(parts[0])
        if endpoint is None:
            return self.answer(404, {"detail": "No such endpoint."})
        if len(parts) == 1:
            if method == "GET":
                return self.answer(200, endpoint)
            if method == "PATCH":
                for name, value in (self.body() or {}).items():
                    if value is not None:
                        endpoint[name] = value
                return self.answer(200, endpoint)
            if method == "DELETE":
                endpoints.pop(parts[0])
                return self.answer(200, {})
        if parts[1:] == ["workers"] and method == "GET":
            busy = any(j["endpoint"] == parts[0] and j["status"] == "IN_PROGRESS" for j in STATE["jobs"].values())
            workers = [{"id": parts[0] + "-w1", "status": "RUNNING" if busy else "IDLE", "isStale": False,
                        "gpuTypeId": GPUS[0]["id"], "dataCenterId": "EU-RO-1"}] if busy else []
            return self.answer(200, {"endpointVersion": 1, "summary": {"running": int(busy), "idle": 0, "initializing": 0,
                                                                       "throttled": 0, "unhealthy": 0, "total": int(busy)},
                                     "workers": workers})
        return self.answer(404, {"detail": "No such route."})

    def data(self, method, eid, parts):
        endpoint = STATE["endpoints"].get(eid)
        if endpoint is None:
            return self.answer(404, {"detail": "No such endpoint."})
        jobs = STATE["jobs"]
        if parts[0] in ("run", "runsync") and method == "POST":
            if (endpoint.get("workers") or {}).get("max", 1) == 0:
                return self.answer(409, {"detail": "Endpoint is paused (max_workers=0). Set max_workers > 0 to accept work."})
            if STATE["balance"] <= 0:
                return self.answer(402, {"detail": "The account's balance is spent."})
            asked = self.body() or {}
            job = {"id": uuid.uuid4().hex, "endpoint": eid, "input": asked.get("input"), "status": "IN_QUEUE",
                   "created": time.time(), "rate": rate_of(endpoint)}
            jobs[job["id"]] = job
            if parts[0] == "runsync":
                LOCK.release()
                try:
                    time.sleep(ARGS.job_seconds)
                finally:
                    LOCK.acquire()
                return self.answer(200, job_view(job))
            return self.answer(200, {"id": job["id"], "status": "IN_QUEUE"})
        if parts[0] == "status" and len(parts) == 2 and method == "GET":
            job = jobs.get(parts[1])
            return self.answer(200, job_view(job)) if job else self.answer(404, {"detail": "No such job."})
        if parts[0] == "cancel" and len(parts) == 2 and method == "POST":
            job = jobs.get(parts[1])
            if not job:
                return self.answer(404, {"detail": "No such job."})
            if job["status"] in ("IN_QUEUE", "IN_PROGRESS"):
                job["status"] = "CANCELLED"
            return self.answer(200, {"id": job["id"], "status": job["status"]})
        if parts[0] == "retry" and len(parts) == 2 and method == "POST":
            job = jobs.get(parts[1])
            if not job:
                return self.answer(404, {"detail": "No such job."})
            job.update(status="IN_QUEUE", created=time.time())
            job.pop("output", None); job.pop("error", None)
            return self.answer(200, {"id": job["id"], "status": "IN_QUEUE"})
        if parts[0] == "purge-queue" and method == "POST":
            queued = [j for j in jobs.values() if j["endpoint"] == eid and j["status"] == "IN_QUEUE"]
            for job in queued:
                job["status"] = "CANCELLED"
            return self.answer(200, {"removed": len(queued), "status": "completed"})
        if parts[0] == "health" and method == "GET":
            mine = [job_view(j) and j for j in jobs.values() if j["endpoint"] == eid]
            count = lambda s: sum(1 for j in mine if j["status"] == s)
            return self.answer(200, {"jobs": {"completed": count("COMPLETED"), "failed": count("FAILED"),
                                              "inProgress": count("IN_PROGRESS"), "inQueue": count("IN_QUEUE"), "retried": 0},
                                     "workers": {"idle": 1, "initializing": 0, "ready": 1, "running": count("IN_PROGRESS"),
                                                 "throttled": 0, "unhealthy": 0}})
        return self.answer(404, {"detail": "No such route."})

    def do_GET(self): self.route("GET")
    def do_POST(self): self.route("POST")
    def do_PATCH(self): self.route("PATCH")
    def do_DELETE(self): self.route("DELETE")
    def do_PUT(self): self.route("PUT")
    def do_HEAD(self): self.route("HEAD")


def main():
    global ARGS
    parser = argparse.ArgumentParser(description="Local stand-in for RunPod.")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8790)
    parser.add_argument("--account-key", default=os.environ.get("RUNPOD_STUB_ACCOUNT_KEY", "rpa_STUBACCOUNTKEY"))
    parser.add_argument("--run-key", default=os.environ.get("RUNPOD_STUB_RUN_KEY", "rpa_STUBRUNKEY"))
    parser.add_argument("--s3-key-id", default=os.environ.get("RUNPOD_STUB_S3_KEY_ID", "stub-s3-key"))
    parser.add_argument("--balance", type=float, default=25.0)
    parser.add_argument("--job-seconds", type=float, default=6.0)
    parser.add_argument("--backend", default=os.environ.get("RUNPOD_STUB_BACKEND"))
    parser.add_argument("--quiet", action="store_true")
    ARGS = parser.parse_args()
    STATE["balance"] = ARGS.balance
    server = ThreadingHTTPServer((ARGS.host, ARGS.port), Handler)
    print("RunPod stand-in on http://%s:%d (control /v2/, data /data/)" % (ARGS.host, ARGS.port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
