#!/usr/bin/env python3
"""Stand-in for the backend's estimate_age.py (the real one runs an age-estimation model).

A stand-in cannot judge a person's age, so it gives no estimate for any face: each photograph is
reported with ok false and the reason, and the caller's own rule for "no estimate" applies (it
never passes as an adult). Writes {"images": [{path, ok, error, faces: []}]} to --out.
"""
import argparse, json, sys


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--paths", nargs="*"); p.add_argument("--list-file"); p.add_argument("--model")
    p.add_argument("--face-model"); p.add_argument("--out", required=True); p.add_argument("--progress", action="store_true")
    a = p.parse_args()
    paths = list(a.paths or [])
    if a.list_file:
        with open(a.list_file, encoding="utf-8") as f:
            paths += [l.strip() for l in f if l.strip()]
    images = []
    for i, path in enumerate(paths, 1):
        images.append({"path": path, "ok": False, "error": "no age model on this machine", "faces": []})
        if a.progress:
            print(json.dumps({"current": i, "total": len(paths), "path": path}), flush=True)
    with open(a.out, "w", encoding="utf-8") as f:
        json.dump({"images": images}, f, indent=1)


if __name__ == "__main__":
    sys.exit(main())
