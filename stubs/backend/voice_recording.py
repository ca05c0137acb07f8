#!/usr/bin/env python3
"""Stand-in for the backend's voice_recording.py (the real one transcribes, aligns and tells
speakers apart with models).

Reads the recording (a 16-bit PCM WAV), finds its stretches of sound by loudness in 0.25 s
windows, and takes each stretch as a run of "words" of one speaker, "speaker-1" (the stand-in
cannot transcribe, so a word's text is "(speech)"). Parts are whole runs of words whose length
falls in the reference range. Writes the analysis (version 1: recording, language, durationSeconds,
transcriber, speakers, words, parts, referenceMinSeconds, referenceMaxSeconds) to --out.
Refusals print "VOICE-REFUSED <code>" on stderr and exit 3.
"""
import argparse, array, json, sys, wave


def refuse(code):
    print(f"VOICE-REFUSED {code}", file=sys.stderr)
    sys.exit(3)


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--recording", required=True); p.add_argument("--out", required=True)
    for flag in ("--whisper", "--aligner", "--embedder", "--embedder-kind", "--transcriber"):
        p.add_argument(flag)
    p.add_argument("--reference-min-seconds", type=float, default=9); p.add_argument("--reference-max-seconds", type=float, default=14)
    p.add_argument("--recording-max-seconds", type=float, default=1800)
    a = p.parse_args()
    try:
        with wave.open(a.recording, "rb") as w:
            rate, ch, width, n = w.getframerate(), w.getnchannels(), w.getsampwidth(), w.getnframes()
            frames = w.readframes(n)
        if width != 2:
            raise ValueError
    except Exception:
        refuse("clip-unreadable")
    duration = n / rate
    if duration > a.recording_max_seconds:
        refuse("recording-too-long")
    s = array.array("h", frames)[::ch]
    win = max(1, rate // 4)
    loud = [(sum(v * v for v in s[i:i + win]) / max(1, len(s[i:i + win]))) ** 0.5 for i in range(0, len(s), win)]
    if not loud or max(loud) < 50:
        refuse("recording-no-sound")
    words, t = [], 0
    for i, level in enumerate(loud):
        if level >= 200:
            words.append({"text": "(speech)", "start": round(i * 0.25, 3), "end": round(min(duration, (i + 1) * 0.25), 3), "speaker": "speaker-1"})
    if not words:
        refuse("clip-no-speech")
    parts, first = [], 0
    while first < len(words):
        last = first
        while last + 1 < len(words) and words[last + 1]["end"] - words[first]["start"] <= a.reference_max_seconds:
            last += 1
        if words[last]["end"] - words[first]["start"] >= a.reference_min_seconds:
            parts.append({"speaker": "speaker-1", "firstWord": first, "lastWord": last,
                          "start": words[first]["start"], "end": words[last]["end"]})
        first = last + 1
    doc = {"version": 1, "recording": a.recording, "language": "en", "durationSeconds": round(duration, 3),
           "transcriber": a.transcriber or "", "speakers": [{"id": "speaker-1", "seconds": round(len(words) * 0.25, 3), "words": len(words)}],
           "words": words, "parts": parts, "referenceMinSeconds": a.reference_min_seconds, "referenceMaxSeconds": a.reference_max_seconds}
    with open(a.out, "w", encoding="utf-8") as f:
        json.dump(doc, f, indent=1)


if __name__ == "__main__":
    main()
