/*
 * Turns a merged list of named adapters into a provenance record for a render job. Each entry's
 * metadata goes through LoraProvenanceRules.Judge, the per-adapter judgements are folded into one
 * verdict, and a one-line evidence string is built from the same list in input order. Judge only
 * reports. Require calls Judge and turns a refusal into an exception, so a caller that must stop
 * the render uses Require. Refusal text is set only when a foreign adapter sits in a set of two or
 * more.
 */
namespace Calletec.Core.Rendering.Provenance;

/// <summary>
/// States what each adapter on a render job was made for. It holds the job back
/// when the job draws on more than one adapter and one of them was made for a
/// different picture model.
/// </summary>
public static class RenderProvenanceScreen
{
    /// <summary>
    /// Becomes the record's Refusal text and, through Require, the message of the thrown
    /// InvalidOperationException.
    /// </summary>
    public const string ForeignInCombination =
        "This render draws on more than one trained file, and one of them was made for a " +
        "different picture model. Nothing has been rendered. Take that one out, then start " +
        "the render again.";

    /// <summary>
    /// Message of the ArgumentException that Judge throws for a list with no entries.
    /// </summary>
    public const string NothingToJudge =
        "A provenance record is a record of files. Judging an empty set would be a pass nothing earned.";

    /// <summary>
    /// Judges a merged set of adapters for a job that would draw them over a model.
    /// An empty set is a caller's mistake and is rejected, not guarded for: a job
    /// with no adapters has no provenance to judge.
    /// </summary>
    public static RenderProvenanceRecord Judge(IReadOnlyList<NamedLora> merged)
    {
        ArgumentNullException.ThrowIfNull(merged);

        if (merged.Count == 0)
            throw new ArgumentException(NothingToJudge, nameof(merged));

        List<AdapterProvenance> adapters = new(merged.Count);

        for (int i = 0; i < merged.Count; i++)
        {
            // A null entry rejects the whole list and names its index. This happens before any
            // verdict is formed, so no partial record is returned.
            NamedLora entry = merged[i] ?? throw new ArgumentException(
                $"The adapter set contains a null entry at index {i}.", nameof(merged));

            adapters.Add(new AdapterProvenance(entry.Name, LoraProvenanceRules.Judge(entry.Metadata)));
        }

        // Verdict and Evidence read the same list, so the record's summary and its per-adapter
        // text describe the same entries in the same order.
        RenderProvenanceVerdict verdict = Verdict(adapters);

        // A lone file of the wrong architecture is not refused here. This refuses
        // only where a foreign file sits beside at least one other adapter.
        string refusal = verdict == RenderProvenanceVerdict.Foreign && adapters.Count > 1
            ? ForeignInCombination
            : null;

        return new RenderProvenanceRecord
        {
            Adapters = adapters,
            Verdict  = verdict,
            Evidence = Evidence(adapters),
            Refusal  = refusal,
        };
    }

    /// <summary>
    /// Judges the set and throws when the record is refused.
    /// </summary>
    public static RenderProvenanceRecord Require(IReadOnlyList<NamedLora> merged)
    {
        // Argument errors from Judge pass through unchanged; only a refused record becomes an
        // InvalidOperationException.
        RenderProvenanceRecord record = Judge(merged);

        if (record.IsRefused)
            throw new InvalidOperationException(record.Refusal);

        return record;
    }

    /// <summary>
    /// Order matters: the foreign scan runs first, so a set holding both a foreign adapter and an
    /// unnamed one gets Foreign rather than Unproven.
    /// </summary>
    private static RenderProvenanceVerdict Verdict(List<AdapterProvenance> adapters)
    {
        // One foreign file decides it. A clean adapter beside it does not make the
        // pair clean.
        foreach (AdapterProvenance adapter in adapters)
            if (adapter.Judgement.Architecture == LoraArchitectureVerdict.Foreign)
                return RenderProvenanceVerdict.Foreign;

        // No foreign naming anywhere, and every file naming a picture model.
        if (adapters.TrueForAll(a => a.Judgement.Architecture != LoraArchitectureVerdict.Unknown))
            return RenderProvenanceVerdict.Krea2;

        // Reached when nothing is foreign but at least one adapter is Unknown; for example,
        // [Krea2, Unknown] gives Unproven, and that verdict carries no refusal.
        return RenderProvenanceVerdict.Unproven;
    }

    /// <summary>
    /// One entry per adapter: the picture model it names and how far it was trained.
    /// </summary>
    private static string Evidence(List<AdapterProvenance> adapters)
    {
        List<string> lines = new(adapters.Count);

        foreach (AdapterProvenance adapter in adapters)
        {
            // For adapters a (Krea2, Trained) and b (Unknown, BarelyTrained) the result is "a:
            // Krea-2, trained; b: no picture model named, a proving run".
            lines.Add(
                adapter.Name + ": " +
                Architecture(adapter.Judgement.Architecture) + ", " +
                Training(adapter.Judgement.Training));
        }

        return string.Join("; ", lines);
    }

    /// <summary>
    /// The default arm covers Unknown and any other value, so an unexpected verdict still reads as
    /// naming no model.
    /// </summary>
    private static string Architecture(LoraArchitectureVerdict verdict) => verdict switch
    {
        LoraArchitectureVerdict.Krea2   => "Krea-2",
        LoraArchitectureVerdict.Foreign => "another picture model",
        _                               => "no picture model named",
    };

    private static string Training(LoraTrainingVerdict verdict) => verdict switch
    {
        LoraTrainingVerdict.Trained       => "trained",
        LoraTrainingVerdict.BarelyTrained => "a proving run",
        _                                 => "run unknown",
    };
}
