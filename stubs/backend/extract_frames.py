#!/usr/bin/env python3
"""Stand-in for the backend's extract_frames.py (the real one decodes any video with its models).

Takes frames from --video (ffmpeg when installed; otherwise the JPEG frames an MJPEG file carries,
or the frames of an animated GIF) or the images of --folder, keeps those with a skin-toned
"face" region that are sharp enough and not near-copies, up to --cap, and writes them as PNG
under --out-dir. --out receives the frames result (camelCase); a progress line per frame.
"""
import argparse, io, json, os, shutil, subprocess, sys, tempfile
import numpy as np
from PIL import Image, ImageSequence

EXTS = {".jpg", ".jpeg", ".png", ".webp", ".bmp"}


def video_frames(path):
    if shutil.which("ffmpeg"):
        tmp = tempfile.mkdtemp()
        subprocess.run(["ffmpeg", "-loglevel", "error", "-i", path, "-vf", "fps=2", os.path.join(tmp, "f%05d.png")], check=False)
        for i, f in enumerate(sorted(os.listdir(tmp))):
            yield i * 500, Image.open(os.path.join(tmp, f)).convert("RGB")
        return
    data = open(path, "rb").read()
    start, found = 0, 0
    while True:
        s = data.find(b"\xff\xd8\xff", start)
        if s < 0:
            break
        e = data.find(b"\xff\xd9", s)
        if e < 0:
            break
        try:
            yield found * 40, Image.open(io.BytesIO(data[s:e + 2])).convert("RGB"); found += 1
        except Exception:
            pass
        start = e + 2
    if not found:
        for i, frame in enumerate(ImageSequence.Iterator(Image.open(path))):
            yield i * int(frame.info.get("duration", 100)), frame.convert("RGB")


def face(img):
    ycc = np.asarray(img.convert("YCbCr"), dtype=np.int16)
    m = (ycc[..., 1] >= 77) & (ycc[..., 1] <= 127) & (ycc[..., 2] >= 133) & (ycc[..., 2] <= 173)
    if m.mean() < 0.02:
        return None
    ys, xs = np.where(m)
    return [int(xs.min()), int(ys.min()), int(xs.max() - xs.min() + 1), int(ys.max() - ys.min() + 1)]


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--video"); p.add_argument("--folder"); p.add_argument("--out-dir", required=True)
    p.add_argument("--out", required=True); p.add_argument("--sface-model"); p.add_argument("--face-model")
    p.add_argument("--cap", type=int, default=40); p.add_argument("--all-people", action="store_true")
    p.add_argument("--text-model"); p.add_argument("--person-model"); p.add_argument("--inpaint-model")
    p.add_argument("--progress", action="store_true")
    a = p.parse_args()
    os.makedirs(a.out_dir, exist_ok=True)
    source = a.video or a.folder
    if a.video:
        frames = list(video_frames(a.video))
    else:
        names = sorted(f for f in os.listdir(a.folder) if os.path.splitext(f)[1].lower() in EXTS)
        frames = []
        for n in names:
            try:
                frames.append((None, Image.open(os.path.join(a.folder, n)).convert("RGB")))
            except Exception:
                frames.append((None, None))
    left = dict(noFace=0, soft=0, nearCopy=0, unidentified=0, otherPeople=0, overCap=0, unreadable=0, overlayOnPerson=0, overlayCheckFailed=0)
    kept, hashes = [], []
    stem = os.path.splitext(os.path.basename(source.rstrip("/")))[0]
    for i, (ms, img) in enumerate(frames, 1):
        if a.progress:
            print(json.dumps({"current": i, "total": len(frames), "path": source}), flush=True)
        if img is None:
            left["unreadable"] += 1; continue
        box = face(img)
        g = np.asarray(img.convert("L").resize((256, 256)), dtype=np.float64)
        sharp = float((g[1:-1, 1:-1] * 4 - g[:-2, 1:-1] - g[2:, 1:-1] - g[1:-1, :-2] - g[1:-1, 2:]).var())
        a8 = np.asarray(img.convert("L").resize((8, 8)), dtype=np.float64)
        h = int("".join("1" if v > a8.mean() else "0" for v in a8.flatten()), 2)
        if box is None:
            left["noFace"] += 1
        elif sharp < 5:
            left["soft"] += 1
        elif any(bin(h ^ k).count("1") <= 3 for k in hashes):
            left["nearCopy"] += 1
        elif len(kept) >= a.cap:
            left["overCap"] += 1
        else:
            name = f"{stem}-{i:05d}.png"
            out = os.path.join(a.out_dir, name)
            img.save(out); hashes.append(h)
            hist = np.histogram(np.asarray(img.crop((box[0], box[1], box[0] + box[2], box[1] + box[3]))), bins=16, range=(0, 255))[0]
            feature = (hist / max(hist.sum(), 1)).round(4).tolist()
            kept.append({"path": out, "source": source, "timeMs": ms, "frame": name, "person": 0,
                         "feature": feature, "face": box, "textRemoved": False})
    result = {"source": source, "kind": "video" if a.video else "folder", "sampled": len(frames),
              "people": 1 if kept else 0, "cap": a.cap, "kept": kept, "leftOut": left,
              "overlayCheck": "absent", "rejected": []}
    with open(a.out, "w", encoding="utf-8") as f:
        json.dump(result, f, indent=1)


if __name__ == "__main__":
    sys.exit(main())
