#!/usr/bin/env python3
"""Stand-in for the backend's grade_frames.py (the real one grades on the GPU).

Grades each frame of --list-file through the colour lookup table <looks>/<look>.cube (a real 3D
LUT, trilinearly applied with numpy) and writes the graded copy beside it as
<name>.<look><ext>. Writes [{path, ok, look, gradedPath, written, error}] to --out; with
--progress a heartbeat {"current","total","path"} per frame goes to stderr.
"""
import argparse, json, os, sys
import numpy as np
from PIL import Image

HERE = os.path.dirname(os.path.abspath(__file__))


def load_cube(look):
    for d in (os.path.join(HERE, "looks"), HERE):
        path = os.path.join(d, look + ".cube")
        if os.path.exists(path):
            break
    size, rows = 0, []
    for line in open(path, encoding="utf-8"):
        t = line.split()
        if not t or t[0].startswith("#") or t[0] == "TITLE":
            continue
        if t[0] == "LUT_3D_SIZE":
            size = int(t[1])
        elif len(t) == 3 and t[0][0] in "0123456789.-":
            rows.append([float(v) for v in t])
    return np.array(rows).reshape(size, size, size, 3)  # [b][g][r]


def apply(img, lut):
    n = lut.shape[0] - 1
    x = np.asarray(img, dtype=np.float64) / 255 * n
    i0 = np.floor(x).astype(int).clip(0, n); i1 = (i0 + 1).clip(0, n); f = x - i0
    r0, g0, b0 = i0[..., 0], i0[..., 1], i0[..., 2]; r1, g1, b1 = i1[..., 0], i1[..., 1], i1[..., 2]
    fr, fg, fb = f[..., 0:1], f[..., 1:2], f[..., 2:3]
    c = lambda b, g, r: lut[b, g, r]
    out = ((c(b0, g0, r0) * (1 - fr) + c(b0, g0, r1) * fr) * (1 - fg) + (c(b0, g1, r0) * (1 - fr) + c(b0, g1, r1) * fr) * fg) * (1 - fb) \
        + ((c(b1, g0, r0) * (1 - fr) + c(b1, g0, r1) * fr) * (1 - fg) + (c(b1, g1, r0) * (1 - fr) + c(b1, g1, r1) * fr) * fg) * fb
    return Image.fromarray((out * 255).clip(0, 255).astype(np.uint8))


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--list-file", required=True); p.add_argument("--look", required=True)
    p.add_argument("--out", required=True); p.add_argument("--progress", action="store_true")
    a = p.parse_args()
    paths = [l.strip() for l in open(a.list_file, encoding="utf-8") if l.strip()]
    lut = load_cube(a.look)
    out = []
    for i, path in enumerate(paths, 1):
        stem, ext = os.path.splitext(path)
        graded = f"{stem}.{a.look}{ext}"
        try:
            apply(Image.open(path).convert("RGB"), lut).save(graded)
            out.append({"path": path, "ok": True, "look": a.look, "gradedPath": graded, "written": True, "error": None})
        except Exception as e:
            out.append({"path": path, "ok": False, "look": a.look, "gradedPath": graded, "written": False, "error": str(e)})
        if a.progress:
            print(json.dumps({"current": i, "total": len(paths), "path": path}), file=sys.stderr, flush=True)
    with open(a.out, "w", encoding="utf-8") as f:
        json.dump(out, f, indent=1)


if __name__ == "__main__":
    sys.exit(main())
