/*
 * Turns per-photograph face readings into an age-screen decision. AgeScreenPolicy.Judge maps one
 * PhotoAgeReading and the file's content hash to an outcome. It uses the youngest finite age among
 * all faces for refusal, and the youngest age among faces large enough to be clear for acceptance.
 * NotCheckedBecause reports runs where most files could not be measured, and AgeScreenDecision
 * gathers the outcomes and picks the message to show. Judge never calls EnsureValid itself, and
 * WelcomeAgeStanding governs the no-photograph path.
 */
using System.Globalization;
using Calletec.Core.Consent;

namespace Calletec.Core.Safeguards;

/// <summary>
/// The gate's decision over a run: every outcome, the hard refusals and the provisional holds.
/// <see cref="Attested"/> starts empty.
/// </summary>
public sealed record AgeScreenDecision(
    IReadOnlyList<AgeScreenOutcome> Outcomes,
    IReadOnlyList<AgeScreenOutcome> Refused,
    IReadOnlyList<AgeScreenOutcome> AwaitingConfirmation)
{
    /// <summary>
    /// Attested outcomes are not consulted by Permits or RefusalMessage, so adding to this list
    /// neither blocks nor frees a run.
    /// </summary>
    public IReadOnlyList<AgeScreenOutcome> Attested { get; init; } = Array.Empty<AgeScreenOutcome>();

    /// <summary>
    /// True when nothing refused and nothing awaits confirmation.
    /// </summary>
    public bool Permits => Refused.Count == 0 && AwaitingConfirmation.Count == 0;

    /// <summary>
    /// The sentence shown for a run that may not go ahead: refusals take precedence over held files,
    /// and <c>null</c> when the run goes ahead.
    /// </summary>
    public string? RefusalMessage
    {
        get
        {
            // Refusals are checked first, so a run with two refused files and five held ones shows
            // only the refusal sentence.
            if (Refused.Count > 0)
            {
                return AgeScreenGate.RefusedMessage(Refused.Count);
            }

            return AwaitingConfirmation.Count > 0
                ? AgeScreenGate.ConfirmMessage(AwaitingConfirmation.Count)
                : null;
        }
    }
}

/// <summary>
/// The age screen's arithmetic: with an adult threshold <c>t</c> and margins <c>a</c> and <c>r</c>,
/// a face reading <c>y</c> years is <em>accepted</em> at or above <c>t + a</c>, <em>refused</em>
/// below <c>t - r</c>, and <em>held for confirmation</em> between the two.
/// </summary>
public sealed record AgeScreenPolicy
{
    public static AgeScreenPolicy Default { get; } = new();

    public double AdultAgeYears { get; init; } = 18.0;

    public double AcceptMarginYears { get; init; } = 7.0;

    public double RefuseMarginYears { get; init; } = 3.0;

    public int MinClearFacePixels { get; init; } = 48;

    /// <summary>
    /// With the defaults this is 18 + 7 = 25, and RefuseBelowYears is 18 − 3 = 15, so a clear
    /// single face read at 20 falls between and is held.
    /// </summary>
    public double AcceptAtOrAboveYears => AdultAgeYears + AcceptMarginYears;

    public double RefuseBelowYears => AdultAgeYears - RefuseMarginYears;

    public void EnsureValid()
    {
        // The threshold may be raised but never lowered below 18, and NaN or infinity is rejected
        // because every comparison against it would be false.
        if (!double.IsFinite(AdultAgeYears) || AdultAgeYears < 18)
        {
            throw new InvalidOperationException(
                "The age screen's adult threshold must be at least 18; got "
                + $"{AdultAgeYears.ToString(CultureInfo.InvariantCulture)}.");
        }

        if (!double.IsFinite(AcceptMarginYears) || AcceptMarginYears < 0
            || !double.IsFinite(RefuseMarginYears) || RefuseMarginYears < 0)
        {
            throw new InvalidOperationException(
                "The age screen's margins must be zero or more.");
        }

        if (MinClearFacePixels < 1)
        {
            throw new InvalidOperationException(
                "The age screen's clear-face size must be at least one pixel.");
        }
    }

    /// <summary>
    /// Says why a run was not checked, but only when the <em>majority</em> of its photographs could
    /// not be measured: one corrupt file among two hundred is not a run that was never judged at all.
    /// </summary>
    public static string? NotCheckedBecause(IReadOnlyList<PhotoAgeReading> readings)
    {
        ArgumentNullException.ThrowIfNull(readings);

        var unreadable = readings.Count(reading => !reading.Ok);
        // An empty list or a minority of failures gives null. One of two unreadable gives 2 ≤ 2,
        // so null, while two of three gives 4 > 3, so a message.
        if (unreadable == 0 || unreadable * 2 <= readings.Count)
        {
            return null;
        }

        // The error quoted is from the first unreadable reading in list order.
        var firstError = readings.First(reading => !reading.Ok).Error ?? "no error given";
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{unreadable} of {readings.Count} photographs could not be measured (first: {firstError})");
    }

    /// <summary>
    /// Judges one photograph from its reading. The youngest face decides a refusal; more than one
    /// face, no clear face, or a clear face short of the acceptance line is held for confirmation.
    /// </summary>
    public AgeScreenOutcome Judge(PhotoAgeReading reading, string contentSha256)
    {
        ArgumentNullException.ThrowIfNull(reading);
        ArgumentException.ThrowIfNullOrWhiteSpace(contentSha256);

        AgeScreenOutcome Outcome(
            AgeScreenVerdict verdict, AgeScreenReason reason, double? age) =>
            new(
                reading.Path,
                verdict,
                reason,
                reading.FaceCount,
                age,
                contentSha256);

        // An unreadable photograph is held for confirmation rather than refused, and carries no
        // age.
        if (!reading.Ok)
        {
            return Outcome(AgeScreenVerdict.Confirm, AgeScreenReason.Unreadable, null);
        }

        double? youngest = null;
        double? youngestAmongClearFaces = null;
        foreach (var face in reading.Faces)
        {
            // A face with a non-finite age still counts in FaceCount but can neither trigger a
            // refusal nor earn acceptance.
            if (!double.IsFinite(face.AgeYears))
            {
                continue;
            }

            if (youngest is null || face.AgeYears < youngest)
            {
                youngest = face.AgeYears;
            }

            // Small faces still take part in the refusal check through youngest but never in
            // acceptance. A 20 by 60 box has a short side of 20, below the default 48.
            if (face.ShortSide >= MinClearFacePixels
                && (youngestAmongClearFaces is null
                    || face.AgeYears < youngestAmongClearFaces))
            {
                youngestAmongClearFaces = face.AgeYears;
            }
        }

        // Refusal is tested before face count, so a group photo containing one face read at 12 is
        // refused, not merely held.
        if (youngest is not null && youngest < RefuseBelowYears)
        {
            return Outcome(AgeScreenVerdict.Refused, AgeScreenReason.UnderTheRefusalLine, youngest);
        }

        if (reading.FaceCount > 1)
        {
            return Outcome(
                AgeScreenVerdict.Confirm, AgeScreenReason.MoreThanOneFace, youngestAmongClearFaces);
        }

        // FaceCount comes from the reading and is not derived from Faces, so a single counted face
        // that is too small or has no finite age is held as NoClearFace.
        if (reading.FaceCount < 1 || youngestAmongClearFaces is null)
        {
            return Outcome(
                AgeScreenVerdict.Confirm, AgeScreenReason.NoClearFace, youngestAmongClearFaces);
        }

        // The comparison is inclusive: a clear face read at exactly 25 under the defaults is
        // accepted.
        return youngestAmongClearFaces >= AcceptAtOrAboveYears
            ? Outcome(
                AgeScreenVerdict.Accepted, AgeScreenReason.ClearlyAdult, youngestAmongClearFaces)
            : Outcome(
                AgeScreenVerdict.Confirm, AgeScreenReason.NearTheThreshold, youngestAmongClearFaces);
    }
}

/// <summary>
/// One face the detector found: its box in pixels and the estimated age in years.
/// </summary>
public sealed record FaceAgeReading(
    int X, int Y, int Width, int Height, double AgeYears)
{
    public int ShortSide => Math.Min(Width, Height);
}

/// <summary>
/// One photograph's reading: its path, whether it could be read, and the faces found in it.
/// </summary>
public sealed record PhotoAgeReading(string Path, bool Ok, string? Error, int FaceCount, IReadOnlyList<FaceAgeReading> Faces);

/// <summary>
/// Whether a likeness may be made with no photographs: only when a recorded attestation stands.
/// </summary>
public sealed record WelcomeAgeStanding(WelcomeAttestation? StandsOn)
{
    /// <summary>
    /// Only the presence of an attestation is checked, not its contents.
    /// </summary>
    public bool Permits => StandsOn is not null;

    public string? RefusalMessage
    {
        get
        {
            if (Permits)
            {
                return null;
            }

            return "Calletec makes a likeness with no photographs only after you have given the "
                + "attestation it asks for when it is set up, and this computer holds no record of "
                + "it.";
        }
    }
}
