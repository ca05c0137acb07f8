/*
 * One finished recording: the WAV file written, how long it runs and how loud it got.
 */
namespace DradeDor.Sections.Library.Voice;

/// <summary>A recording written to <paramref name="Path"/>.</summary>
/// <param name="Path">The mono WAV file.</param>
/// <param name="Seconds">How long it runs.</param>
/// <param name="Peak">The loudest frame, from 0 (silence) to 1 (full).</param>
public sealed record SoundTake(string Path, double Seconds, double Peak);
