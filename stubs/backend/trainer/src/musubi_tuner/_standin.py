"""Shared helpers of the trainer stand-ins (krea2_*.py beside it: <profile key>_<step>.py). Stand-in for nothing real:
the real trainer is musubi-tuner on a GPU. Reads the dataset config (TOML), writes real
safetensors files and prints progress lines {"current","total","path"} on stdout."""
import json, os, struct, sys

try:
    import tomllib
except ImportError:  # Python < 3.11
    tomllib = None

IMAGE_EXTS = (".png", ".jpg", ".jpeg", ".webp", ".bmp")


def dataset(config_path):
    with open(config_path, "rb") as f:
        doc = tomllib.load(f) if tomllib else {}
    out = []
    for d in doc.get("datasets", []):
        folder = d["image_directory"]
        cache = d.get("cache_directory") or folder
        for name in sorted(os.listdir(folder)):
            if name.lower().endswith(IMAGE_EXTS):
                stem = os.path.splitext(name)[0]
                caption = os.path.join(folder, stem + ".txt")
                out.append((os.path.join(folder, name), caption if os.path.exists(caption) else None, cache))
    return out


def repeats(config_path):
    with open(config_path, "rb") as f:
        doc = tomllib.load(f) if tomllib else {}
    return max([int(d.get("num_repeats", 1)) for d in doc.get("datasets", [])] or [1])


def write_safetensors(path, tensors, metadata=None):
    """tensors: {name: (shape, list of float32)}"""
    header, blobs, offset = {}, [], 0
    for name, (shape, values) in tensors.items():
        data = struct.pack(f"<{len(values)}f", *values)
        header[name] = {"dtype": "F32", "shape": list(shape), "data_offsets": [offset, offset + len(data)]}
        blobs.append(data); offset += len(data)
    if metadata:
        header["__metadata__"] = {k: str(v) for k, v in metadata.items()}
    text = json.dumps(header, separators=(",", ":")).encode()
    text += b" " * ((8 - len(text) % 8) % 8)
    os.makedirs(os.path.dirname(os.path.abspath(path)), exist_ok=True)
    with open(path, "wb") as f:
        f.write(struct.pack("<Q", len(text))); f.write(text)
        for b in blobs:
            f.write(b)


def read_safetensors_metadata(path):
    with open(path, "rb") as f:
        n = struct.unpack("<Q", f.read(8))[0]
        return json.loads(f.read(n)).get("__metadata__", {})


def progress(i, n, path=""):
    print(json.dumps({"current": i, "total": n, "path": path}), flush=True)


def arg(name, default=None):
    argv = sys.argv
    return argv[argv.index(name) + 1] if name in argv and argv.index(name) + 1 < len(argv) else default
