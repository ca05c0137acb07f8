#!/usr/bin/env python3
"""Stand-in for the backend's voice_speak.py (the real one synthesises speech with a TTS model).

Voices the text of --text-file as a 16-bit mono WAV at --out: one short tone per syllable-ish
chunk of each word, pitched from the prepared voice's measured pitch (voice.json "pitchHz") and
shaped by --temperature and --seed, with a pause between words. Refuses with
"VOICE-REFUSED <code>" on stderr and exit 3: voice-not-prepared, voice-other-model, text-empty.
Prints a progress line per word.
"""
import argparse, array, json, math, os, random, sys, wave


def refuse(code):
    print(f"VOICE-REFUSED {code}", file=sys.stderr)
    sys.exit(3)


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--voice-dir", required=True); p.add_argument("--model"); p.add_argument("--text-file", required=True)
    p.add_argument("--out", required=True); p.add_argument("--recipe", required=True); p.add_argument("--dtype")
    p.add_argument("--top-k", type=int); p.add_argument("--top-p", type=float); p.add_argument("--temperature", type=float, default=0.8)
    p.add_argument("--repetition-penalty", type=float); p.add_argument("--seed", type=int)
    a = p.parse_args()
    try:
        voice = json.load(open(os.path.join(a.voice_dir, "voice.json"), encoding="utf-8"))
    except Exception:
        refuse("voice-not-prepared")
    if voice.get("recipe") != a.recipe:
        refuse("voice-other-model")
    words = open(a.text_file, encoding="utf-8").read().split()
    if not words:
        refuse("text-empty")
    rng = random.Random(a.seed if a.seed is not None else sum(map(ord, " ".join(words))))
    base = float(voice.get("pitchHz") or 160) or 160
    rate, out = 22050, array.array("h")
    for i, word in enumerate(words, 1):
        for chunk in range(max(1, len(word) // 3)):
            f = base * (1 + a.temperature * 0.15 * (rng.random() - 0.5))
            n = int(rate * 0.12)
            for k in range(n):
                env = math.sin(math.pi * k / n)
                out.append(int(9000 * env * math.sin(2 * math.pi * f * k / rate)))
        out.extend([0] * int(rate * 0.06))
        print(json.dumps({"current": i, "total": len(words), "path": a.out}), flush=True)
    with wave.open(a.out, "wb") as w:
        w.setnchannels(1); w.setsampwidth(2); w.setframerate(rate); w.writeframes(out.tobytes())


if __name__ == "__main__":
    main()
