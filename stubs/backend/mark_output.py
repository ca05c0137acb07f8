#!/usr/bin/env python3
"""Stand-in for the backend's mark_output.py (the real one embeds a signed content credential).

Writes a copy of --in to --out (same path allowed) carrying a plain provenance note in the PNG
text chunks: "calletec-generated" with the job and the country, and, with --mark, a small visible
corner mark drawn into the pixels. Prints {"ok": true, "out": ...} as its last line.
"""
import argparse, json, sys
from PIL import Image, ImageDraw, PngImagePlugin


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--in", dest="src", required=True); p.add_argument("--out", required=True)
    p.add_argument("--job", default=""); p.add_argument("--country", default=""); p.add_argument("--mark", action="store_true")
    a = p.parse_args()
    img = Image.open(a.src).convert("RGB")
    if a.mark:
        d = ImageDraw.Draw(img)
        s = max(6, min(img.size) // 40)
        d.rectangle((img.width - 3 * s, img.height - 2 * s, img.width - s, img.height - s), outline=(255, 255, 255), width=1)
    info = PngImagePlugin.PngInfo()
    info.add_text("calletec-generated", json.dumps({"job": a.job, "country": a.country, "visibleMark": a.mark}))
    img.save(a.out, format="PNG", pnginfo=info)
    print(json.dumps({"ok": True, "out": a.out}))


if __name__ == "__main__":
    sys.exit(main())
