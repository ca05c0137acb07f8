#!/usr/bin/env python3
"""Stand-in for musubi-tuner's krea2_train_network.py (the real one trains a LoRA on a GPU).

"Trains" for max_train_epochs x (images x num_repeats) steps (max_train_steps caps it): each step
moves a small weight array toward the cached latents of one photograph and prints a progress line
and a "steps: N/T ... avr_loss=L" line. Every save_every_n_epochs it writes
<output_dir>/<output_name>-NNNNNN.safetensors, and at the end <output_name>.safetensors, whose
metadata names the photographs it learned from. --resume continues from a saved state folder."""
import glob, json, os, sys, time
import _standin as s


def main():
    config = s.arg("--dataset_config"); out_dir = s.arg("--output_dir"); name = s.arg("--output_name", "likeness")
    epochs = int(s.arg("--max_train_epochs", "1")); cap = s.arg("--max_train_steps")
    every = int(s.arg("--save_every_n_epochs", "1")); repeats = s.repeats(config)
    delay = float(os.environ.get("CALLETEC_STANDIN_STEP_SECONDS", "0.05"))
    for flag in ("--dit", "--vae", "--text_encoder"):
        path = s.arg(flag)
        if not path or not os.path.exists(path):
            print(f"FileNotFoundError: {flag[2:]} not found: {path}", file=sys.stderr); return 1
    items = s.dataset(config)
    if not items:
        print("ValueError: no images in the dataset", file=sys.stderr); return 1
    latents = []
    for image, _, cache in items:
        cached = os.path.join(cache, os.path.splitext(os.path.basename(image))[0] + "_k2.safetensors")
        if not os.path.exists(cached):
            print(f"FileNotFoundError: latent cache missing for {image}", file=sys.stderr); return 1
        latents.append(cached)
    per_epoch = len(items) * repeats
    total = epochs * per_epoch if not cap else min(int(cap), epochs * per_epoch)
    start = 0
    resume = s.arg("--resume")
    if resume and os.path.exists(os.path.join(resume, "state.json")):
        start = json.load(open(os.path.join(resume, "state.json")))["step"]
    weights = [0.0] * 16
    sources = [i for i, _, _ in items]
    for step in range(start + 1, total + 1):
        target = (step * 7919) % len(latents)
        with open(latents[target], "rb") as f:
            raw = f.read()
        sample = [b / 255.0 for b in raw[-16:]]
        weights = [w + (t - w) * 0.1 for w, t in zip(weights, sample)]
        loss = sum((t - w) ** 2 for w, t in zip(weights, sample)) / 16
        epoch = (step - 1) // per_epoch + 1
        s.progress(step, total, sources[target])
        print(f"steps: {step}/{total} epoch {epoch}/{epochs} avr_loss={loss:.5f}", flush=True)
        time.sleep(delay)
        if step % per_epoch == 0 and epoch % every == 0 and step < total:
            s.write_safetensors(os.path.join(out_dir, f"{name}-{epoch:06d}.safetensors"), {"lora": ((16,), weights)},
                                {"ss_epoch": epoch, "ss_steps": step, "calletec_sources": json.dumps(sources)})
            state = os.path.join(out_dir, f"{name}-{epoch:06d}-state")
            os.makedirs(state, exist_ok=True)
            json.dump({"step": step}, open(os.path.join(state, "state.json"), "w"))
    s.write_safetensors(os.path.join(out_dir, f"{name}.safetensors"), {"lora": ((16,), weights)},
                        {"ss_epoch": epochs, "ss_steps": total, "calletec_sources": json.dumps(sources)})
    return 0


if __name__ == "__main__":
    sys.exit(main())
