#!/usr/bin/env python3
"""Stand-in for the backend's voice_prepare.py (the real one transcribes and embeds with models).

Checks each reference clip (--clips, or the parts of a recording given by --parts) is a readable
PCM WAV holding sound and lasting within the reference range, copies the clips into --out-dir as
reference-N.wav, measures their pitch (zero crossings) and loudness, and writes
<out-dir>/voice.json {"recipe", "clips", "pitchHz", "rms"}. Refusals print
"VOICE-REFUSED <code>" on stderr and exit 3. Progress lines go to stdout.
"""
import argparse, array, json, os, sys, wave


def refuse(code):
    print(f"VOICE-REFUSED {code}", file=sys.stderr)
    sys.exit(3)


def read(path, start=None, end=None):
    with wave.open(path, "rb") as w:
        rate, ch, width = w.getframerate(), w.getnchannels(), w.getsampwidth()
        frames = w.readframes(w.getnframes())
    if width != 2:
        raise ValueError("only 16-bit PCM")
    if start is not None:
        step = ch * width
        frames = frames[int(start * rate) * step:int(end * rate) * step]
    return rate, ch, frames


def measure(rate, ch, frames):
    s = array.array("h", frames)[::ch]
    if not s:
        return 0.0, 0.0, 0.0
    rms = (sum(v * v for v in s) / len(s)) ** 0.5
    zc = sum(1 for a, b in zip(s, s[1:]) if (a < 0) != (b < 0))
    return len(s) / rate, rms, zc / 2 / (len(s) / rate)


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--out-dir", required=True); p.add_argument("--whisper"); p.add_argument("--transcriber")
    p.add_argument("--recipe", required=True); p.add_argument("--reference-min-seconds", type=float, default=9)
    p.add_argument("--reference-max-seconds", type=float, default=14); p.add_argument("--parts"); p.add_argument("--clips", nargs="*")
    a = p.parse_args()
    sources = []
    if a.parts:
        try:
            doc = json.load(open(a.parts, encoding="utf-8"))
            sources = [(doc["recording"], c["start"], c["end"], c.get("transcript", "")) for c in doc["clips"]]
        except Exception:
            refuse("parts-unreadable")
    else:
        sources = [(c, None, None, "") for c in a.clips or []]
    os.makedirs(a.out_dir, exist_ok=True)
    clips, pitches, loud = [], [], []
    for i, (path, start, end, transcript) in enumerate(sources, 1):
        try:
            rate, ch, frames = read(path, start, end)
        except Exception:
            refuse("clip-unreadable")
        seconds, rms, pitch = measure(rate, ch, frames)
        if rms < 50:
            refuse("clip-no-speech")
        if seconds < a.reference_min_seconds:
            refuse("clip-too-short")
        if seconds > a.reference_max_seconds:
            refuse("clip-too-long")
        target = os.path.join(a.out_dir, f"reference-{i}.wav")
        with wave.open(target, "wb") as o:
            o.setnchannels(ch); o.setsampwidth(2); o.setframerate(rate); o.writeframes(frames)
        clips.append({"path": target, "seconds": round(seconds, 3), "transcript": transcript})
        pitches.append(pitch); loud.append(rms)
        print(json.dumps({"current": i, "total": len(sources), "path": path}), flush=True)
    voice = {"recipe": a.recipe, "clips": clips, "pitchHz": round(sum(pitches) / len(pitches), 2),
             "rms": round(sum(loud) / len(loud), 2), "transcriber": a.transcriber}
    with open(os.path.join(a.out_dir, "voice.json"), "w", encoding="utf-8") as f:
        json.dump(voice, f, indent=1)


if __name__ == "__main__":
    main()
