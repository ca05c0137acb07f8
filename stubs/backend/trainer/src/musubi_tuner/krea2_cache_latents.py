#!/usr/bin/env python3
"""Stand-in for musubi-tuner's krea2_cache_latents.py (the real one encodes with the VAE on a
GPU). For each dataset image it writes <cache>/<stem>_k2.safetensors holding the image scaled to
1/8 of the training resolution (a real latent-sized array derived from the photograph)."""
import os, sys
from PIL import Image
import _standin as s


def main():
    config, vae = s.arg("--dataset_config"), s.arg("--vae")
    if not vae or not os.path.exists(vae):
        print(f"FileNotFoundError: VAE not found: {vae}", file=sys.stderr); return 1
    items = s.dataset(config)
    for i, (image, _, cache) in enumerate(items, 1):
        img = Image.open(image).convert("RGB").resize((64, 64))
        values = [v / 255.0 for px in img.getdata() for v in px]
        s.write_safetensors(os.path.join(cache, os.path.splitext(os.path.basename(image))[0] + "_k2.safetensors"),
                            {"latents": ((64, 64, 3), values)}, {"image": image})
        s.progress(i, len(items), image)
    return 0


if __name__ == "__main__":
    sys.exit(main())
