#!/usr/bin/env python3
"""Stand-in for the renderer's encode_once.py (the real one runs the text encoder once for a batch
of prompts). Writes --out as a real safetensors file holding one vector per prompt of
--prompt-file, derived from the prompt's words."""
import argparse, hashlib, json, struct, sys


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--text-encoder"); p.add_argument("--prompt-file", required=True); p.add_argument("--out", required=True)
    p.add_argument("--negative", default=""); p.add_argument("--cpu", action="store_true")
    a = p.parse_args()
    prompts = [l.rstrip("\n") for l in open(a.prompt_file, encoding="utf-8") if l.strip()]
    values = [b / 255.0 for t in prompts for b in hashlib.sha256(t.encode()).digest()]
    data = struct.pack(f"<{len(values)}f", *values)
    header = json.dumps({"embeddings": {"dtype": "F32", "shape": [len(prompts), 32], "data_offsets": [0, len(data)]},
                         "__metadata__": {"prompts": json.dumps(prompts)}}).encode()
    header += b" " * ((8 - len(header) % 8) % 8)
    with open(a.out, "wb") as f:
        f.write(struct.pack("<Q", len(header))); f.write(header); f.write(data)
    print(json.dumps({"current": 1, "total": 1, "path": a.out}), flush=True)


if __name__ == "__main__":
    sys.exit(main())
