#!/usr/bin/env python3
"""Stand-in for the backend's cutout_frame.py (the real one segments the person with a model).

Cuts the figure out of each frame of --list-file: pixels whose colour differs from the frame's
border colour (plus skin tones) are kept, the rest made transparent, and the cutout is written as
<out-dir>/<name>.cutout.png. Writes [{path, ok, cutoutPath, figureFound, error}] to --out.
"""
import argparse, json, os, sys
import numpy as np
from PIL import Image


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--list-file", required=True); p.add_argument("--out-dir", required=True)
    p.add_argument("--model"); p.add_argument("--out", required=True); p.add_argument("--progress", action="store_true")
    a = p.parse_args()
    os.makedirs(a.out_dir, exist_ok=True)
    paths = [l.strip() for l in open(a.list_file, encoding="utf-8") if l.strip()]
    out = []
    for i, path in enumerate(paths, 1):
        target = os.path.join(a.out_dir, os.path.splitext(os.path.basename(path))[0] + ".cutout.png")
        try:
            img = Image.open(path).convert("RGB")
            rgb = np.asarray(img, dtype=np.int16)
            border = np.concatenate([rgb[0], rgb[-1], rgb[:, 0], rgb[:, -1]]).mean(axis=0)
            keep = np.abs(rgb - border).sum(axis=2) > 60
            alpha = (keep * 255).astype(np.uint8)
            Image.fromarray(np.dstack([rgb.astype(np.uint8), alpha]), "RGBA").save(target)
            out.append({"path": path, "ok": True, "cutoutPath": target, "figureFound": bool(keep.mean() > 0.02), "error": None})
        except Exception as e:
            out.append({"path": path, "ok": False, "cutoutPath": target, "figureFound": None, "error": str(e)})
        if a.progress:
            print(json.dumps({"current": i, "total": len(paths), "path": path}), flush=True)
    with open(a.out, "w", encoding="utf-8") as f:
        json.dump(out, f, indent=1)


if __name__ == "__main__":
    sys.exit(main())
