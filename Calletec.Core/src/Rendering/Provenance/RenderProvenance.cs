/*
 * Chooses adapter strength and guidance defaults for a render, each returned as a RenderDefault
 * carrying its value, a low and high bound, a provenance and a plain-language note.
 * LoraMultiplierFor scans a fixed table of measured strengths and falls back to the caller's
 * inherited value when nothing matches, while GuidanceFor decides by picture model alone. Every
 * table row is built through Measured, which asks RenderDefaultsTableShipGate first, so a row for
 * a model other than Raw or Turbo throws while the type initialises unless at least three distinct
 * eye-test subjects are supplied. The trailing records carry adapter names and the provenance of a
 * finished render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Calletec.Core.Rendering.Provenance;

public static class RenderDefaultsTable
{
    public const double RawGuidance = 3.5;
    public const double TurboGuidance = 1.0;

    public const double TurboStrength = 1.15;
    public const double MeasuredEffectiveScale = 1.0;

    public static RenderDefaultsShipRefusal? RefuseNewMeasuredCell(
        RenderBaseModel model,
        IReadOnlyCollection<string>? eyeTestCompletedSubjectIds) =>
        RenderDefaultsTableShipGate.RefuseNewMeasuredCell(model, eyeTestCompletedSubjectIds);

    public static RenderDefault LoraMultiplierFor(
        int? networkDim,
        double? effectiveScale,
        RenderBaseModel model,
        double guidanceScale,
        double inherited)
    {
        // A null effective scale never counts as the ship scale, so it always falls through to the
        // inherited default. The 1e-9 tolerance lets a computed alpha over dim such as
        // 1.0000000001 still match 1.0.
        var isShipScale = effectiveScale is { } scale && Math.Abs(scale - MeasuredEffectiveScale) <= 1e-9;
        if (isShipScale)
        {
            foreach (var measured in MeasuredStrengths)
            {
                // A null networkDim never equals a row's Dim, so it cannot match. The first
                // matching row wins. For example, rank 32 on Turbo at guidance 1.0 returns 1.15
                // with bounds 1.10 to 1.20.
                if (networkDim == measured.Dim && model == measured.Model
                    && Math.Abs(guidanceScale - measured.Guidance) <= 1e-9)
                {
                    return new RenderDefault(measured.Value, measured.Low, measured.High,
                        RenderDefaultProvenance.Measured, measured.Note);
                }
            }
        }

        // With no measurement, the inherited value fills value, low and high alike, so the range
        // has zero width. The note spells out each input, using the helpers below for null or
        // unnamed parts.
        return new RenderDefault(inherited, inherited, inherited, RenderDefaultProvenance.Inherited,
            "No strength has been measured for " + Rank(networkDim) + " at "
            + Scale(effectiveScale) + " on " + Model(model) + " at guidance "
            + Fmt(guidanceScale) + ", so the shipped default stands.");
    }

    /// <summary>
    /// The inherited argument is ignored for Turbo and Raw. Turbo's fixed 1.0 is labelled Measured,
    /// while Raw's fixed 3.5 is labelled Inherited despite being a constant here. Any other model,
    /// Unknown included, passes the caller's value through unchanged.
    /// </summary>
    public static RenderDefault GuidanceFor(RenderBaseModel model, double inherited) =>
        model switch
        {
            RenderBaseModel.Turbo => new RenderDefault(TurboGuidance, TurboGuidance, TurboGuidance,
                RenderDefaultProvenance.Measured,
                "Turbo is distilled to run with guidance off. Above 1 it blows out: "
                + "saturation measured at 2.0 and severe at 3.5. A negative prompt is discarded "
                + "entirely at this guidance."),
            RenderBaseModel.Raw => new RenderDefault(RawGuidance, RawGuidance, RawGuidance,
                RenderDefaultProvenance.Inherited,
                "The raw model is undistilled and needs guidance above 1. 3.5 is what it was run at, "
                + "and where its strength measurement was taken, but no guidance sweep was judged against it: "
                + "this is what was used rather than what was measured."),
            _ => new RenderDefault(inherited, inherited, inherited, RenderDefaultProvenance.Inherited,
                "The picture model was not stated, and guidance is a property of the model, "
                + "so the shipped default stands."),
        };

    /// <summary>
    /// Rank, Scale and Model turn possibly missing inputs into phrases for the inherited note, so a
    /// null never reaches the message as an empty gap.
    /// </summary>
    private static string Rank(int? dim) => dim is { } d
        ? "rank " + d.ToString(CultureInfo.InvariantCulture)
        : "a likeness of unstated rank";

    private static string Scale(double? effectiveScale) => effectiveScale is { } scale
        ? "alpha over dim " + Fmt(scale)
        : "an unstated alpha over dim";

    private static string Model(RenderBaseModel model) => model switch
    {
        RenderBaseModel.Turbo => "Turbo",
        RenderBaseModel.Raw => "the raw model",
        _ => "an unnamed picture model",
    };

    /// <summary>
    /// The invariant culture keeps the decimal point as '.' whatever the host locale, so 3.5 never
    /// appears as "3,5" in a note.
    /// </summary>
    private static string Fmt(double value) => value.ToString(CultureInfo.InvariantCulture);

    private sealed record MeasuredStrength(int Dim, RenderBaseModel Model, double Guidance,
        double Value, double Low, double High, string Note);

    /// <summary>
    /// The subject list defaults to null, which counts as zero subjects. Any row for a model that
    /// is not grandfathered therefore throws unless a list holding at least three distinct ids is
    /// passed.
    /// </summary>
    private static MeasuredStrength Measured(
        int Dim,
        RenderBaseModel Model,
        double Guidance,
        double Value,
        double Low,
        double High,
        string Note,
        IReadOnlyCollection<string>? eyeTestCompletedSubjectIds = null)
    {
        var shipRefusal = RefuseNewMeasuredCell(Model, eyeTestCompletedSubjectIds);
        if (shipRefusal is not null)
        {
            throw new InvalidOperationException(shipRefusal.Message);
        }

        return new MeasuredStrength(Dim, Model, Guidance, Value, Low, High, Note);
    }

    /// <summary>
    /// All rows are Raw or Turbo, so the gate returns null for each and initialisation succeeds.
    /// Rank 48 appears twice, and the model field is what keeps those two rows apart.
    /// </summary>
    private static readonly MeasuredStrength[] MeasuredStrengths =
    [
        Measured(48, RenderBaseModel.Raw, RawGuidance, 1.00, 1.00, 1.00,
            "Rank 48, alpha 48, 10 epochs over 264 items, rendered on the raw model at guidance 3.5. "
            + "Settled at 1.00 over three rounds of human judgement: it beat 0.60 and 0.80, then 1.20 "
            + "and 1.40, then 0.90 and 1.10. The raw model is no longer offered, but a measurement "
            + "does not stop being one when the path it was taken on stops shipping."),
        Measured(16, RenderBaseModel.Turbo, TurboGuidance, TurboStrength, 1.10, 1.20,
            "Rank 16 on Turbo at guidance 1. Settled at 1.15 by a five-point strength sweep judged "
            + "by the operator. This is the rank that came out cleanest of the three: 16 of 16 "
            + "frames painted the prompt, with no replayed training photograph."),
        Measured(32, RenderBaseModel.Turbo, TurboGuidance, TurboStrength, 1.10, 1.20,
            "Rank 32, alpha 32, 8 epochs over 300 items, rendered on Turbo at guidance 1. "
            + "Settled at 1.15 by a five-point strength sweep judged by the operator, which replaced "
            + "the 0.87 this cell used to carry. 14 of 16 frames clean and no replayed training "
            + "photograph."),
        Measured(48, RenderBaseModel.Turbo, TurboGuidance, TurboStrength, 1.10, 1.20,
            "Rank 48 on Turbo at guidance 1. Settled at 1.15 by a five-point strength sweep judged by "
            + "the operator, the same value as ranks 16 and 32. Recorded, and separately not recommended: "
            + "this rank replayed memorised training photographs in 5 frames of 16 and drifted in 10 more, "
            + "which is a property of the training intensity and not of the strength this cell settles."),
    ];
}

public static class RenderDefaultsTableShipGate
{
    /// <summary>
    /// Distinct, non-blank subject ids needed before a measured row for a newer model may be
    /// written.
    /// </summary>
    public const int MinimumEyeTestSubjects = 3;

    /// <summary>
    /// Raw and Turbo skip the eye-test requirement entirely.
    /// </summary>
    public static bool IsGrandfatheredModel(RenderBaseModel model) =>
        model is RenderBaseModel.Raw or RenderBaseModel.Turbo;

    public static RenderDefaultsShipRefusal? RefuseNewMeasuredCell(
        RenderBaseModel model,
        IReadOnlyCollection<string>? eyeTestCompletedSubjectIds)
    {
        if (IsGrandfatheredModel(model))
        {
            return null;
        }

        // For example, ids "a", "a", " " and "b" count as 2, which is below 3, so a refusal naming
        // 2 recorded subjects is returned.
        var distinct = CountDistinctSubjects(eyeTestCompletedSubjectIds);
        if (distinct >= MinimumEyeTestSubjects)
        {
            return null;
        }

        return new RenderDefaultsShipRefusal(
            Model: model,
            RecordedSubjectCount: distinct,
            Message:
                "A measured RenderDefaultsTable cell for " + Model(model)
                + " cannot be written until the eye test has been taken on at least "
                + MinimumEyeTestSubjects.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " subjects (" + distinct.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " recorded).");
    }

    private static int CountDistinctSubjects(IReadOnlyCollection<string>? eyeTestCompletedSubjectIds)
    {
        if (eyeTestCompletedSubjectIds is null || eyeTestCompletedSubjectIds.Count == 0)
        {
            return 0;
        }

        // Ordinal comparison makes "A" and "a" two separate subjects. Blank or whitespace ids are
        // dropped before counting.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in eyeTestCompletedSubjectIds)
        {
            if (!string.IsNullOrWhiteSpace(id))
            {
                ids.Add(id);
            }
        }

        return ids.Count;
    }

    /// <summary>
    /// Unlike the table's own Model helper, this one names Unknown explicitly and falls back to the
    /// enum member's name for any other model, so refusal messages identify newer models.
    /// </summary>
    private static string Model(RenderBaseModel model) => model switch
    {
        RenderBaseModel.Turbo => "Turbo",
        RenderBaseModel.Raw => "the raw model",
        RenderBaseModel.Unknown => "an unnamed picture model",
        _ => model.ToString(),
    };
}

/// <summary>
/// Returned instead of thrown, so callers can read the counted subjects. Only Measured turns it
/// into an exception.
/// </summary>
public sealed record RenderDefaultsShipRefusal(RenderBaseModel Model, int RecordedSubjectCount, string Message);

public sealed record NamedLora
{
    /// <summary>
    /// The whitespace check runs before trimming, so a name like " x " is stored as "x" and a blank
    /// name is rejected.
    /// </summary>
    public NamedLora(string name, LoraMetadata metadata)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(metadata);

        Name = name.Trim();
        Metadata = metadata;
    }

    public string Name { get; }

    public LoraMetadata Metadata { get; }
}

public sealed record AdapterProvenance(string Name, LoraJudgement Judgement);

/// <summary>
/// IsRefused is derived from Refusal rather than stored, so the two cannot disagree.
/// </summary>
public sealed record RenderProvenanceRecord
{
    public required IReadOnlyList<AdapterProvenance> Adapters { get; init; }

    public required RenderProvenanceVerdict Verdict { get; init; }

    public required string Evidence { get; init; }

    public string? Refusal { get; init; }

    public bool IsRefused => Refusal is not null;
}
