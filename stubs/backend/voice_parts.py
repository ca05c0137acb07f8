#!/usr/bin/env python3
"""Stand-in for the backend's voice_parts.py, which cuts the chosen parts out of a recording.

voice_parts.py --parts PARTS.json --out-dir DIR cuts each clip {start, end} of the parts file
(version 1: recording, language, clips) out of the recording (a PCM WAV) and writes
part-N.wav files; prints the written paths as a JSON list. Exit 3 with VOICE-REFUSED on a bad file.
"""
import argparse, json, os, sys, wave


def cut(recording, parts, out_dir):
    out = []
    with wave.open(recording, "rb") as w:
        rate, ch, width = w.getframerate(), w.getnchannels(), w.getsampwidth()
        frames = w.readframes(w.getnframes())
    step = ch * width
    for i, clip in enumerate(parts, 1):
        s, e = int(clip["start"] * rate) * step, int(clip["end"] * rate) * step
        path = os.path.join(out_dir, f"part-{i}.wav")
        with wave.open(path, "wb") as o:
            o.setnchannels(ch); o.setsampwidth(width); o.setframerate(rate); o.writeframes(frames[s:e])
        out.append(path)
    return out


if __name__ == "__main__":
    p = argparse.ArgumentParser(); p.add_argument("--parts", required=True); p.add_argument("--out-dir", required=True)
    a = p.parse_args()
    try:
        doc = json.load(open(a.parts, encoding="utf-8"))
        os.makedirs(a.out_dir, exist_ok=True)
        print(json.dumps(cut(doc["recording"], doc["clips"], a.out_dir)))
    except Exception:
        print("VOICE-REFUSED parts-unreadable", file=sys.stderr); sys.exit(3)
