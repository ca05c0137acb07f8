#!/usr/bin/env python3
"""Stand-in for the backend's score_sface.py (the real one compares SFace face embeddings).

Compares each image's skin-toned "face" region with each reference photograph's by the cosine of
their colour histograms and reports the best match. Writes one record (for --image) or a list
(for --images) of {ok, error, image, score, matchedReference, faceCount, referenceCount,
scoredReferences} to --out. References come one path a line from --reference-list.
"""
import argparse, json, sys
import numpy as np
from PIL import Image, ImageOps


def face_feature(path):
    img = ImageOps.exif_transpose(Image.open(path)).convert("RGB")
    img.thumbnail((384, 384))
    rgb = np.asarray(img)
    ycc = np.asarray(img.convert("YCbCr"), dtype=np.int16)
    m = (ycc[..., 1] >= 77) & (ycc[..., 1] <= 127) & (ycc[..., 2] >= 133) & (ycc[..., 2] <= 173)
    if m.mean() < 0.02:
        return None
    ys, xs = np.where(m)
    crop = rgb[ys.min():ys.max() + 1, xs.min():xs.max() + 1].reshape(-1, 3)
    hist = np.concatenate([np.histogram(crop[:, c], bins=16, range=(0, 255))[0] for c in range(3)]).astype(np.float64)
    return hist / (np.linalg.norm(hist) or 1)


def score(image, refs):
    rec = {"ok": False, "error": None, "image": image, "score": None, "matchedReference": None,
           "faceCount": 0, "referenceCount": len(refs), "scoredReferences": 0}
    try:
        f = face_feature(image)
    except Exception as e:
        rec["error"] = f"unreadable image: {e.__class__.__name__}"; return rec
    if f is None:
        rec["error"] = "no face found"; return rec
    rec["faceCount"] = 1
    best = None
    for r in refs:
        try:
            g = face_feature(r)
        except Exception:
            continue
        if g is None:
            continue
        rec["scoredReferences"] += 1
        s = float(np.dot(f, g))
        if best is None or s > best[0]:
            best = (s, r)
    if best is None:
        rec["error"] = "no reference could be scored"; return rec
    rec.update(ok=True, score=round(best[0], 4), matchedReference=best[1])
    return rec


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--image"); p.add_argument("--images", nargs="*"); p.add_argument("--sface-model")
    p.add_argument("--face-model"); p.add_argument("--out", required=True); p.add_argument("--reference-list", required=True)
    a = p.parse_args()
    with open(a.reference_list, encoding="utf-8") as f:
        refs = [l.strip() for l in f if l.strip()]
    out = score(a.image, refs) if a.image else [score(i, refs) for i in a.images or []]
    with open(a.out, "w", encoding="utf-8") as f:
        json.dump(out, f, indent=1)


if __name__ == "__main__":
    sys.exit(main())
