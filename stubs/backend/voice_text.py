#!/usr/bin/env python3
"""Stand-in for the backend's voice_text.py, the voice scripts' shared text and WAV helpers.

The other voice stand-ins carry their own copies of these helpers (each runs alone); run as a
script it prints the words and their count of a text file: voice_text.py FILE.
"""
import json, sys, wave


def words(text):
    return [w for w in text.replace("\n", " ").split(" ") if w.strip()]


def read_wav(path):
    with wave.open(path, "rb") as w:
        return w.getframerate(), w.getnchannels(), w.getsampwidth(), w.readframes(w.getnframes())


if __name__ == "__main__":
    text = open(sys.argv[1], encoding="utf-8").read()
    print(json.dumps({"words": words(text), "count": len(words(text))}))
