#!/usr/bin/env python3
"""Stand-in for musubi-tuner's krea2_cache_text_encoder_outputs.py (the real one runs the
text encoder). For each caption it writes <cache>/<stem>_k2_te.safetensors holding a vector
derived from the caption's words."""
import hashlib, os, sys
import _standin as s


def main():
    config, te = s.arg("--dataset_config"), s.arg("--text_encoder")
    if not te or not os.path.exists(te):
        print(f"FileNotFoundError: text encoder not found: {te}", file=sys.stderr); return 1
    items = s.dataset(config)
    for i, (image, caption, cache) in enumerate(items, 1):
        text = open(caption, encoding="utf-8").read() if caption else ""
        digest = hashlib.sha256(text.encode()).digest()
        s.write_safetensors(os.path.join(cache, os.path.splitext(os.path.basename(image))[0] + "_k2_te.safetensors"),
                            {"embedding": ((32,), [b / 255.0 for b in digest])}, {"caption": text})
        s.progress(i, len(items), image)
    return 0


if __name__ == "__main__":
    sys.exit(main())
