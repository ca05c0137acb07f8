namespace Calletec.Core.Speech;

/// <summary>
/// One part as a person sees it: a stretch of the recording, the words says to be in
/// it, and what the timeline holds it to. The range includes the silence on either
/// side, so a part never starts cut off.
///
/// <para><c>Transcript</c> is the words as someone would read them — the same words,
/// single-spaced. They are what <see cref="VoiceTimeline.BuildPrepare">becomes the
/// clip's reference</see> when this part is kept.</para>
/// </summary>
public sealed record TimelinePart(
    int Index,
    int FirstWord,
    int LastWord,
    double Start,
    double End,
    bool Included,
    IReadOnlyList<string> Words)
{
    /// <summary>How long the part really is, the silence included.</summary>
    public double Seconds => End - Start;

    /// <summary>The part read the way someone hears it.</summary>
    public string Transcript => string.Join(' ', Words.Where(w => w.Length > 0));
}
