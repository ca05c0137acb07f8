#!/usr/bin/env python3
"""Stand-in for the backend's curate.py (the real one ranks by face quality and identity).

Ranks photographs by sharpness (variance of the Laplacian) with Pillow/numpy, drops near-copies
(average hashes within 5 bits of a kept photograph) and keeps the best --target. Writes
{"keep": [...], "drop": [{"path", "reason"}...]} to --out; a progress line per photograph.
"""
import argparse, json, os, sys
import numpy as np
from PIL import Image, ImageOps

EXTS = {".jpg", ".jpeg", ".png", ".webp", ".bmp"}


def measure(path):
    img = ImageOps.exif_transpose(Image.open(path)).convert("L")
    img.thumbnail((512, 512))
    g = np.asarray(img, dtype=np.float64)
    lap = g[1:-1, 1:-1] * 4 - g[:-2, 1:-1] - g[2:, 1:-1] - g[1:-1, :-2] - g[1:-1, 2:]
    a8 = np.asarray(img.resize((8, 8)), dtype=np.float64)
    return float(lap.var()), int("".join("1" if v > a8.mean() else "0" for v in a8.flatten()), 2)


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--folder"); p.add_argument("--recursive", action="store_true"); p.add_argument("--paths", nargs="*")
    p.add_argument("--target", type=int, default=30); p.add_argument("--out", required=True)
    p.add_argument("--progress", action="store_true")
    a = p.parse_args()
    if a.folder:
        walk = os.walk(a.folder) if a.recursive else [(a.folder, [], os.listdir(a.folder))]
        paths = sorted(os.path.join(d, f) for d, _, fs in walk for f in fs if os.path.splitext(f)[1].lower() in EXTS)
    else:
        paths = a.paths or []
    scored, drop = [], []
    for i, path in enumerate(paths, 1):
        try:
            scored.append((path,) + measure(path))
        except Exception:
            drop.append({"path": path, "reason": "unreadable"})
        if a.progress:
            print(json.dumps({"current": i, "total": len(paths), "path": path}), flush=True)
    keep, hashes = [], []
    for path, sharp, h in sorted(scored, key=lambda s: -s[1]):
        if any(bin(h ^ k).count("1") <= 5 for k in hashes):
            drop.append({"path": path, "reason": "near-copy"})
        elif len(keep) >= a.target:
            drop.append({"path": path, "reason": "over-target"})
        else:
            keep.append(path); hashes.append(h)
    with open(a.out, "w", encoding="utf-8") as f:
        json.dump({"keep": keep, "drop": drop, "target": a.target}, f, indent=1)


if __name__ == "__main__":
    sys.exit(main())
