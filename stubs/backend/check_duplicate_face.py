#!/usr/bin/env python3
"""Stand-in for the backend's check_duplicate_face.py (the real one counts faces with a detector).

Counts the separate skin-toned regions in each rendered frame (connected columns bands) as its
faces; a frame with more than one is a duplicate-face frame. Writes a list of
{path, ok, faceCount, duplicate, error} to --out; a progress line per frame.
"""
import argparse, json, sys
import numpy as np
from PIL import Image


def faces(path):
    img = Image.open(path).convert("YCbCr"); img.thumbnail((256, 256))
    y = np.asarray(img, dtype=np.int16)
    m = (y[..., 1] >= 77) & (y[..., 1] <= 127) & (y[..., 2] >= 133) & (y[..., 2] <= 173)
    cols = m.mean(axis=0) > 0.05
    bands, inside = 0, False
    for c in cols:
        if c and not inside:
            bands += 1
        inside = bool(c)
    return bands


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--frames", nargs="+", required=True); p.add_argument("--attempt", type=int, default=1)
    p.add_argument("--face-model"); p.add_argument("--out", required=True); p.add_argument("--progress", action="store_true")
    a = p.parse_args()
    out = []
    for i, path in enumerate(a.frames, 1):
        try:
            n = faces(path)
            out.append({"path": path, "ok": True, "faceCount": n, "duplicate": n > 1, "error": None})
        except Exception as e:
            out.append({"path": path, "ok": False, "faceCount": 0, "duplicate": False, "error": str(e)})
        if a.progress:
            print(json.dumps({"current": i, "total": len(a.frames), "path": path}), flush=True)
    with open(a.out, "w", encoding="utf-8") as f:
        json.dump(out, f, indent=1)


if __name__ == "__main__":
    sys.exit(main())
