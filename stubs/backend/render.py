#!/usr/bin/env python3
"""Stand-in for the renderer's render.py (the real one runs the image model with the likeness's
LoRA on a GPU).

For each prompt (--prompt, or one per line of --prompt-file, each with its --out-dir or the
matching line of --out-dir-file) it makes --count images of --width x --height: a photograph the
likeness was trained on (named in the LoRA checkpoint's metadata; else a gradient) cropped and
scaled, toned by the prompt's words and the seed, with the LoRA multiplier deciding how much of
the photograph shows. Images are written as <out-dir>/frame<n>_<seed>.png; a progress line per step
goes to stdout, and --manifest receives [{path, prompt, seed, width, height}]. Exit 1 with the
reason on stderr when a model file is missing.
"""
import argparse, hashlib, json, os, struct, sys
import numpy as np
from PIL import Image, ImageOps


def sources(checkpoint):
    try:
        with open(checkpoint, "rb") as f:
            n = struct.unpack("<Q", f.read(8))[0]
            meta = json.loads(f.read(n)).get("__metadata__", {})
        return [p for p in json.loads(meta.get("calletec_sources", "[]")) if os.path.exists(p)]
    except Exception:
        return []


def render(prompt, seed, width, height, photos, multiplier):
    rng = np.random.default_rng(seed)
    tone = np.frombuffer(hashlib.sha256(prompt.encode()).digest()[:3], dtype=np.uint8).astype(np.float64)
    if photos:
        img = ImageOps.fit(Image.open(photos[seed % len(photos)]).convert("RGB"), (width, height), Image.LANCZOS)
        base = np.asarray(img, dtype=np.float64)
    else:
        y, x = np.mgrid[0:height, 0:width]
        base = np.dstack([x / width * 255, y / height * 255, np.full((height, width), 128.0)])
    mix = min(1.0, max(0.0, multiplier))
    out = base * (0.6 + 0.4 * mix) + tone * (0.4 - 0.4 * mix + 0.1) + rng.normal(0, 4, base.shape)
    return Image.fromarray(out.clip(0, 255).astype(np.uint8))


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--dit"); p.add_argument("--vae"); p.add_argument("--text-encoder")
    p.add_argument("--lora", action="append", default=[]); p.add_argument("--lora-multiplier", type=float, action="append", default=[])
    p.add_argument("--prompt"); p.add_argument("--prompt-file"); p.add_argument("--out-dir"); p.add_argument("--out-dir-file")
    p.add_argument("--negative", default=""); p.add_argument("--seed", type=int, default=0); p.add_argument("--count", type=int, default=1)
    p.add_argument("--width", type=int, default=1024); p.add_argument("--height", type=int, default=1024)
    p.add_argument("--steps", type=int, default=8); p.add_argument("--guidance-scale", type=float, default=1.0)
    p.add_argument("--mu", type=float); p.add_argument("--blocks-to-swap", type=int, default=0)
    p.add_argument("--fp8-scaled", action="store_true"); p.add_argument("--text-encoder-cpu", action="store_true")
    p.add_argument("--cuda-device", type=int); p.add_argument("--manifest", required=True)
    a = p.parse_args()
    for flag, path in (("dit", a.dit), ("vae", a.vae), ("text encoder", a.text_encoder)):
        if not path or not os.path.exists(path):
            print(f"FileNotFoundError: {flag} not found: {path}", file=sys.stderr); return 1
    prompts = [a.prompt] if a.prompt else [l.rstrip("\n") for l in open(a.prompt_file, encoding="utf-8") if l.strip()]
    dirs = [a.out_dir] * len(prompts) if a.out_dir else [l.strip() for l in open(a.out_dir_file, encoding="utf-8") if l.strip()]
    photos = [s for lora in a.lora for s in sources(lora)]
    multiplier = a.lora_multiplier[0] if a.lora_multiplier else 1.0
    total, done, manifest = len(prompts) * a.count * a.steps, 0, []
    for k, (prompt, out_dir) in enumerate(zip(prompts, dirs)):
        os.makedirs(out_dir, exist_ok=True)
        for n in range(a.count):
            seed = a.seed + k * a.count + n
            for _ in range(a.steps):
                done += 1
                print(json.dumps({"current": done, "total": total, "path": out_dir}), flush=True)
            path = os.path.join(out_dir, f"frame{n + 1}_{seed}.png")
            render(prompt, seed, a.width, a.height, photos, multiplier).save(path)
            manifest.append({"path": path, "prompt": prompt, "seed": seed, "width": a.width, "height": a.height})
    with open(a.manifest, "w", encoding="utf-8") as f:
        json.dump(manifest, f, indent=1)
    return 0


if __name__ == "__main__":
    sys.exit(main())
