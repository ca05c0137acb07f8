/*
 * Builds a single notice for the adapters whose architecture verdict is Unknown, always skipping
 * the first entry of the merged list. Each such adapter gets a phrase chosen by whether
 * LoraProvenanceRules.SaysNothingAtAll holds for it. Back-to-back phrases of the same kind shorten
 * to a "Nor does" line, and a closing sentence picked by the phrase count ends the text.
 */
using System.Text;

namespace Calletec.Core.Rendering.Provenance;

/// <summary>
/// The notice for a scene&#x2019;s adapters that name no picture model: one phrase
/// per such adapter, then a closing line.
/// </summary>
public static class SceneAdapterProvenanceNotice
{
    public const string ClosingOne      =
        "Nothing here can say what it adds to these pictures.";

    public const string ClosingSeveral  =
        "Nothing here can say what any of them adds to these pictures.";

    public const string Unnameable = "(unnamed)";

    public static string NoPictureModelNamed(string name) =>
        $"The scene adapter {Named(name)} does not name the picture model it was made for.";

    /// <summary>
    /// The phrase for an adapter that records nothing about how it was made.
    /// </summary>
    public static string NothingRecorded(string name) =>
        $"The scene adapter {Named(name)} does not record how it was made.";

    public static string AlsoNot(string name) => $"Nor does {Named(name)}.";

    /// <summary>
    /// The notice over <paramref name="merged"/>: one phrase for each adapter after
    /// the first that names no picture model, or null when there is none.
    /// </summary>
    public static string? For(IReadOnlyList<AdapterProvenance> merged)
    {
        ArgumentNullException.ThrowIfNull(merged);

        StringBuilder builder = new();
        int phrases = 0;

        // The first entry is left out of the notice.
        bool? precededOne = null;

        // Starting at 1 also means a list of zero or one entries returns null.
        for (int i = 1; i < merged.Count; i++)
        {
            LoraJudgement judgement = merged[i].Judgement;

            if (judgement.Architecture != LoraArchitectureVerdict.Unknown) continue;

            bool contentless = LoraProvenanceRules.SaysNothingAtAll(judgement);
            string name = merged[i].Name;
            NoticeText.Space(builder);

            // precededOne starts null, which equals neither bool, so the first phrase is always a
            // full sentence. It changes only for phrased adapters, so a skipped adapter between
            // two unnamed ones does not break the run. With A and B both naming no model but
            // recording something, the text reads "The scene adapter A does not name the picture
            // model it was made for. Nor does B."
            builder.Append(
                precededOne == contentless
                    ? AlsoNot(name)
                    : contentless
                        ? NothingRecorded(name)
                        : NoPictureModelNamed(name));

            precededOne = contentless;
            phrases++;
        }

        if (phrases == 0) return null;

        NoticeText.Space(builder);
        builder.Append(phrases == 1 ? ClosingOne : ClosingSeveral);
        return builder.ToString();
    }

    /// <summary>
    /// Blank or whitespace names print as "(unnamed)"; other names are trimmed.
    /// </summary>
    private static string Named(string name) =>
        string.IsNullOrWhiteSpace(name) ? Unnameable : name.Trim();
}
