#!/usr/bin/env python3
"""Stand-in for the backend's prep_dataset.py (the real one also runs face-aware crops).

Prepares each photograph for training with Pillow: turns it upright (EXIF), converts it to RGB,
applies the asked fixes (convert, crop to a square around the centre or an "x,y,w,h" box), scales
the short side to --expect-size, and writes it as PNG under --out-dir. --map-out receives the JSON
object {input path: prepared path}; a progress line per photograph goes to stdout.
"""
import argparse, hashlib, json, os, sys
from PIL import Image, ImageOps


def jobs(a):
    if a.in_list:
        with open(a.in_list, encoding="utf-8") as f:
            for item in json.load(f):
                yield (item, []) if isinstance(item, str) else (item["path"], item.get("fixes", []))
    else:
        fixes = [x.strip() for x in (a.fixes or "").split(",") if x.strip()]
        for path in a.paths or []:
            yield path, fixes


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--out-dir", required=True); p.add_argument("--paths", nargs="*"); p.add_argument("--fixes")
    p.add_argument("--crop"); p.add_argument("--in-list"); p.add_argument("--expect-size", type=int)
    p.add_argument("--map-out", required=True); p.add_argument("--progress", action="store_true")
    a = p.parse_args()
    os.makedirs(a.out_dir, exist_ok=True)
    work = list(jobs(a))
    mapping = {}
    for i, (path, fixes) in enumerate(work, 1):
        try:
            img = ImageOps.exif_transpose(Image.open(path)).convert("RGB")
            if a.crop:
                if a.crop == "center" or a.crop == "square":
                    s = min(img.size); l, t = (img.width - s) // 2, (img.height - s) // 2
                    img = img.crop((l, t, l + s, t + s))
                else:
                    x, y, w, h = (int(float(v)) for v in a.crop.split(","))
                    img = img.crop((x, y, x + w, y + h))
            if a.expect_size:
                k = a.expect_size / min(img.size)
                img = img.resize((max(1, round(img.width * k)), max(1, round(img.height * k))), Image.LANCZOS)
            name = os.path.splitext(os.path.basename(path))[0] + "-" + hashlib.sha1(path.encode()).hexdigest()[:8] + ".png"
            out = os.path.join(a.out_dir, name)
            img.save(out)
            mapping[path] = out
        except Exception as e:
            print(f"prep: {path}: {e}", file=sys.stderr)
        if a.progress:
            print(json.dumps({"current": i, "total": len(work), "path": path}), flush=True)
    with open(a.map_out, "w", encoding="utf-8") as f:
        json.dump(mapping, f, indent=1)
    return 0 if mapping or not work else 1


if __name__ == "__main__":
    sys.exit(main())
