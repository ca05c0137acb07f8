/*
 * Keeps an editable copy of one analysed recording's words and a list of slots, then turns them
 * into a preparation request. Each slot is one part of the chosen speaker that the analysis
 * reports as whole. ChooseSpeaker must run first, because it fills the slots. After that,
 * SetIncluded and Trim change slots, EditWord changes the word copy, Parts reads everything back
 * as TimelinePart records, and BuildPrepare sends the included parts with their current bounds and
 * transcripts. PartBounds is the one rule for turning a word range into seconds.
 */
using System.Globalization;

namespace Calletec.Core.Speech;

/// <summary>
/// The operator's edit of one recording: which voice is being learned, where each part
/// really starts and ends, whether it belongs, and what the words are — prepared so a
/// run can take exactly what was kept.
///
/// <para>It edits ranges the way a word processor edits text: trimming and correcting
/// a word. It never invents speech or silence, and every part it produces is one the
/// recording itself supports — the parts that fold other voices into them are left
/// out, which is the trap the whole surface exists to avoid.</para>
/// </summary>
public sealed class VoiceTimeline
{
    /// <summary>Silence kept before the first heard word of a part, in seconds.</summary>
    public const double LeadSeconds = 0.15;

    /// <summary>Silence kept after the last heard word of a part, in seconds.</summary>
    public const double TailSeconds = 0.3;

    /// <summary>
    /// Only read from here on: trims, inclusion choices and word corrections land in the slots and
    /// the word copy, never in the analysis.
    /// </summary>
    private readonly RecordingAnalysis _analysis;
    /// <summary>
    /// Indexed exactly like the analysis's Words, so the word numbers held by slots and passed to
    /// EditWord name the same positions.
    /// </summary>
    private readonly string[] _words;
    /// <summary>
    /// Empty until ChooseSpeaker runs, so until then Parts is empty and BuildPrepare refuses.
    /// </summary>
    private readonly List<Slot> _slots = [];

    public VoiceTimeline(RecordingAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        _analysis = analysis;
        // Trimmed copies of the recognised words. A word that trims to empty stays in place so
        // indexes keep lining up, and Transcript skips it.
        _words = [.. analysis.Words.Select(w => w.Text.Trim())];
    }

    /// <summary>The groupings the recording offers, largest first.</summary>
    public IReadOnlyList<RecordingSpeaker> Speakers => _analysis.Speakers;

    /// <summary>The voice the operator is learning from, null until one is chosen.</summary>
    public string? ChosenSpeaker { get; private set; }

    /// <summary>The timeline as it stands now, in order.</summary>
    public IReadOnlyList<TimelinePart> Parts
    {
        get
        {
            var parts = new List<TimelinePart>();
            // A fresh list on every read, and the array range copies the slot's words, so a part
            // already returned keeps its old transcript after a later EditWord. Index is the
            // slot's position, the number SetIncluded and Trim take.
            parts.AddRange(_slots.Select((slot, index) => new TimelinePart(
                index,
                slot.FirstWord,
                slot.LastWord,
                slot.Start,
                slot.End,
                slot.Included,
                _words[slot.FirstWord..(slot.LastWord + 1)])));
            return parts.AsReadOnly();
        }
    }

    /// <summary>
    /// Learns from this voice: the recording's parts that are unmistakably this one
    /// speaking, each with the words it says. Choosing again starts over.
    /// </summary>
    public void ChooseSpeaker(string speaker)
    {
        // The match is ordinal, so an id that differs only in case is rejected.
        if (!_analysis.Speakers.Any(s => string.Equals(s.Id, speaker, StringComparison.Ordinal)))
        {
            throw new ArgumentException($"No speaker group is named {speaker}.", nameof(speaker));
        }

        ChosenSpeaker = speaker;
        // Starting over drops every earlier trim and inclusion choice, but corrections already
        // made in the word copy survive.
        _slots.Clear();
        foreach (var part in _analysis.Parts)
        {
            // Parts of other speakers, and parts IsWhole rejects, get no slot at all.
            if (!string.Equals(part.Speaker, speaker, StringComparison.Ordinal) || !_analysis.IsWhole(part))
            {
                continue;
            }

            // The picked range is stored twice: once as the fixed limit Trim must stay within, and
            // once as the current range, which starts equal to it. Each kept part starts included,
            // with the analysis's own times.
            _slots.Add(new Slot(part.FirstWord, part.LastWord, part.FirstWord, part.LastWord,
                part.Start, part.End, Included: true));
        }
    }

    /// <summary>Someone decides whether this part belongs.</summary>
    public void SetIncluded(int part, bool included)
    {
        var slot = SlotAt(part);
        // Only the flag changes; the range and its times stay as they were.
        _slots[part] = slot with { Included = included };
    }

    /// <summary>
    /// Edits where this part starts and ends, in whole words. Only ranges that leave
    /// the part within the length limit are accepted, and the trim never reaches into
    /// another part — words thrown away may return, words invented never.
    /// </summary>
    /// <returns>Null when the edit was accepted; otherwise why it was not.</returns>
    public string? Trim(int part, int firstWord, int lastWord)
    {
        var slot = SlotAt(part);
        // A trim may grow back only as far as the words first picked, never past them, and a
        // reversed range is refused.
        if (firstWord < slot.PickedFirst || lastWord > slot.PickedLast || firstWord > lastWord)
        {
            throw new ArgumentOutOfRangeException(nameof(firstWord),
                "A trim keeps words of the part itself.");
        }

        // Bounds are recomputed from the words, so even restoring the picked range yields
        // PartBounds' times rather than the analysis's original ones.
        var (start, end) = PartBounds(_analysis.Words, firstWord, lastWord, _analysis.DurationSeconds);
        var seconds = end - start;
        if (!RecordingAnalysis.WithinRange(seconds, _analysis.ReferenceMinSeconds, _analysis.ReferenceMaxSeconds))
        {
            // Too short and too long each get their own message, and in both cases the slot is
            // left unchanged.
            return seconds < _analysis.ReferenceMinSeconds
                ? string.Create(CultureInfo.InvariantCulture,
                    $"That leaves {seconds:0.0} seconds. A part needs at least {_analysis.ReferenceMinSeconds:0.#} seconds.")
                : string.Create(CultureInfo.InvariantCulture,
                    $"That leaves {seconds:0.0} seconds. A part can be at most {_analysis.ReferenceMaxSeconds:0.#} seconds.");
        }

        _slots[part] = slot with { FirstWord = firstWord, LastWord = lastWord, Start = start, End = end };
        return null;
    }

    /// <summary>Corrects one word of the transcript. Empty text is nothing that was said.</summary>
    public void EditWord(int word, string text)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(word);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(word, _words.Length);

        // Whitespace-only text trims to empty and is refused like empty text.
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0 || trimmed.Contains('\n', StringComparison.Ordinal)
            || trimmed.Contains('\r', StringComparison.Ordinal))
        {
            throw new ArgumentException("A corrected word is one line of text and never empty.", nameof(text));
        }

        // The index covers the whole recording, so a correction shows in every part that contains
        // this word.
        _words[word] = trimmed;
    }

    /// <summary>
    /// The request that prepares the kept parts, each trimmed to its range and carrying
    /// its corrected transcript. Needs a chosen voice and at least one kept part.
    /// </summary>
    public VoicePrepareRequest BuildPrepare()
    {
        if (ChosenSpeaker is null)
        {
            throw new InvalidOperationException("Choose which voice is this likeness's first.");
        }

        // Going through Parts means each clip carries its current trimmed bounds and corrected,
        // single-spaced transcript, in timeline order.
        var clips = Parts.Where(p => p.Included)
            .Select(p => new VoicePrepareClip(p.Start, p.End, p.Transcript))
            .ToArray();
        if (clips.Length == 0)
        {
            throw new InvalidOperationException("Tick at least one part for the voice to learn from.");
        }

        return new VoicePrepareRequest(_analysis.Recording, _analysis.Language, clips);
    }

    /// <summary>
    /// The bounds of a part that starts at word <paramref name="first"/> and ends at
    /// word <paramref name="last"/>: silence either side, never reaching into a
    /// neighbouring word, always inside the recording.
    /// </summary>
    public static (double Start, double End) PartBounds(
        IReadOnlyList<RecordingWord> words, int first, int last, double duration)
    {
        ArgumentNullException.ThrowIfNull(words);
        // The caller must pass valid indexes with first no later than last; this method does not
        // check. Example: the previous word ends at 1.9 and this one starts at 2.0, so the lead
        // gives 1.85, the midpoint gives 1.95, and the start becomes 1.95.
        var start = words[first].Start - LeadSeconds;
        if (first > 0)
        {
            start = Math.Max(start, (words[first - 1].End + words[first].Start) / 2);
        }

        // Example: the last word ends at 5.0 and the next starts at 5.2, so the tail gives 5.3,
        // the midpoint gives 5.1, and the end becomes 5.1.
        var end = words[last].End + TailSeconds;
        if (last + 1 < words.Count)
        {
            end = Math.Min(end, (words[last].End + words[last + 1].Start) / 2);
        }

        // At the recording's first word the start can fall below zero, and at its last word the
        // end can pass the duration; both are clamped, then rounded to milliseconds.
        return (Math.Round(Math.Max(0, start), 3), Math.Round(Math.Min(duration, end), 3));
    }

    private Slot SlotAt(int part)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(part);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(part, _slots.Count);
        return _slots[part];
    }

    /// <summary>
    /// The words a part was first picked with, which a trim stays within, where it
    /// starts and ends now, and whether it belongs.
    /// </summary>
    private sealed record Slot(
        int PickedFirst,
        int PickedLast,
        int FirstWord,
        int LastWord,
        double Start,
        double End,
        bool Included);
}
