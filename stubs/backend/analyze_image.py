#!/usr/bin/env python3
"""Stand-in for the backend's analyze_image.py (the real one runs face and quality models on a GPU).

Measures each photograph with plain Pillow/numpy: size, format, EXIF rotation, sharpness (variance
of the Laplacian), mean luminance, colour cast, an average hash, and a "face" box found as the
largest skin-toned region. Writes the list of analyses (camelCase) to --out, one line per finished
photograph to --partial-out, and a progress line {"current","total","path"} per photograph.
"""
import argparse, json, os, sys
import numpy as np
from PIL import Image, ImageOps

EXTS = {".jpg", ".jpeg", ".png", ".webp", ".bmp", ".tif", ".tiff", ".heic"}


def inputs(a):
    if a.folder:
        walk = os.walk(a.folder) if a.recursive else [(a.folder, [], os.listdir(a.folder))]
        return sorted(os.path.join(d, f) for d, _, fs in walk for f in fs if os.path.splitext(f)[1].lower() in EXTS)
    with open(a.list_file, encoding="utf-8") as f:
        return [l.strip() for l in f if l.strip()]


def skin_box(rgb):
    ycc = np.asarray(Image.fromarray(rgb).convert("YCbCr"), dtype=np.int16)
    cb, cr = ycc[..., 1], ycc[..., 2]
    mask = (cb >= 77) & (cb <= 127) & (cr >= 133) & (cr <= 173)
    if mask.mean() < 0.02:
        return None, mask
    rows, cols = np.where(mask.any(axis=1))[0], np.where(mask.any(axis=0))[0]
    # the densest band of skin rows/columns stands for the face
    rs, cs = mask.sum(axis=1), mask.sum(axis=0)
    r0 = rows[rs[rows] > rs.max() * 0.3]; c0 = cols[cs[cols] > cs.max() * 0.3]
    x, y = int(c0.min()), int(r0.min())
    return (x, y, int(c0.max() - x + 1), int(r0.max() - y + 1)), mask


def analyse(path):
    try:
        src = Image.open(path)
        fmt = (src.format or os.path.splitext(path)[1][1:]).lower()
        rotated = src.getexif().get(0x0112, 1) not in (1, None)
        img = ImageOps.exif_transpose(src).convert("RGB")
    except Exception as e:  # unreadable photograph
        return {"path": path, "ok": False, "error": f"unreadable: {e.__class__.__name__}"}
    w, h = img.size
    small = img.copy(); small.thumbnail((512, 512))
    rgb = np.asarray(small, dtype=np.uint8)
    grey = np.asarray(small.convert("L"), dtype=np.float64)
    lap = grey[1:-1, 1:-1] * 4 - grey[:-2, 1:-1] - grey[2:, 1:-1] - grey[1:-1, :-2] - grey[1:-1, 2:]
    box, mask = skin_box(rgb)
    scale = w / small.size[0]
    a8 = np.asarray(small.convert("L").resize((8, 8)), dtype=np.float64)
    phash = "%016x" % int("".join("1" if v > a8.mean() else "0" for v in a8.flatten()), 2)
    mean = rgb.reshape(-1, 3).mean(axis=0)
    rec = {
        "path": path, "ok": True, "error": None, "width": w, "height": h,
        "megapixels": round(w * h / 1e6, 3), "shortSide": min(w, h), "aspect": round(w / h, 4),
        "format": fmt, "exifRotated": bool(rotated), "sharpness": round(float(lap.var()), 2),
        "sharpnessScope": "face" if box else "image", "faceCount": 1 if box else 0,
        "faceDetectFailed": False, "meanLuminance": round(float(grey.mean()) / 255, 4),
        "phash": phash, "colourCast": [round(float(v / max(mean.mean(), 1)), 4) for v in mean],
        "lookColours": [round(float(v) / 255, 4) for v in mean],
        "faceW": 0, "faceH": 0, "faceX": 0, "faceY": 0, "faces": [],
        "faceDirection": None, "expression": None, "faceProminence": 0.0, "secondFaceShare": 0.0,
        "hasTextOverlay": None, "capturedAt": None,
    }
    if box:
        x, y, bw, bh = (int(round(v * scale)) for v in box)
        rec.update(faceX=x, faceY=y, faceW=bw, faceH=bh, faces=[{"x": x, "y": y, "w": bw, "h": bh}],
                   faceProminence=round(bw * bh / (w * h), 4),
                   faceDirection="front" if abs((x + bw / 2) / w - 0.5) < 0.15 else ("left" if x + bw / 2 < w / 2 else "right"))
    return rec


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--folder"); p.add_argument("--recursive", action="store_true"); p.add_argument("--list-file")
    p.add_argument("--out", required=True); p.add_argument("--progress", action="store_true")
    p.add_argument("--partial-out"); p.add_argument("--text-heuristic", action="store_true")
    p.add_argument("--face-model"); p.add_argument("--emotion-model"); p.add_argument("--face-quality-model")
    a = p.parse_args()
    paths = inputs(a)
    results = []
    partial = open(a.partial_out, "w", encoding="utf-8") if a.partial_out else None
    for i, path in enumerate(paths, 1):
        rec = analyse(path)
        results.append(rec)
        if partial:
            partial.write(json.dumps(rec) + "\n"); partial.flush()
        if a.progress:
            print(json.dumps({"current": i, "total": len(paths), "path": path}), flush=True)
    if partial:
        partial.close()
    with open(a.out, "w", encoding="utf-8") as f:
        json.dump(results, f, indent=1)


if __name__ == "__main__":
    sys.exit(main())
