#!/usr/bin/env python3
"""Stand-in for the backend's remove_overlay_text.py (the real one finds text and inpaints it).

Without a text detector it finds no overlay: it writes the image unchanged to --out and reports
{"ok": true, "textFound": false, "out": ...} on stdout.
"""
import argparse, json, sys
from PIL import Image


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--image", required=True); p.add_argument("--out", required=True)
    p.add_argument("--text-model"); p.add_argument("--person-model"); p.add_argument("--inpaint-model")
    a = p.parse_args()
    Image.open(a.image).save(a.out)
    print(json.dumps({"ok": True, "textFound": False, "out": a.out}))


if __name__ == "__main__":
    sys.exit(main())
