/*
 * Turns the scoring helper's one output line (a success flag, an optional score and optional error
 * text) into a verdict, and compares a scored outcome against a caller-supplied floor. Classify
 * decides between NoFace, Unavailable and Scored, and MeetsFloor then answers true or false only
 * for Scored outcomes and null otherwise. Both methods are pure and share no state. The constants
 * give callers a reference threshold, a tolerance stated per 24 frames, and the exact no-face
 * text.
 */
namespace Calletec.Core.Rendering;

/// <summary>What a scoring helper's single output line amounts to — the part the
/// process boundary does not decide, and so the part that can be carried over a
/// pipe intact.</summary>
public static class IdentityScorePolicy
{
    /// <summary>ArcFace's published acceptance threshold at a 5e-4 false-accept
    /// rate (Deng et al., 2019) — discriminator-derived, and any use as a
    /// deployment floor is extrapolation stacked on top of it.</summary>
    public const double PublishedCosineThreshold = 0.363;

    /// <summary>The headroom on a scoring raster over the one the floor was
    /// calibrated at, stated per 24 generated frames.</summary>
    public const int ToleratedExtraSunkFramesPerTwentyFour = 1;

    /// <summary>The stdout line the helper prints when it decoded the image but
    /// found no face in it — a complete statement, so it is carried to the caller
    /// rather than thrown on its own behalf.</summary>
    public const string NoFaceError = "no face in image";

    /// <summary>Where a scoring helper's one output line puts the frame.</summary>
    /// <remarks>None of the three verdicts throws — the line being unusable is
    /// what every call site grades on.</remarks>
    public static IdentityScoreVerdict Classify(bool ok, double? score, string? error)
    {
        // The no-face text is checked first, by ordinal match, so it wins even when ok is false or
        // a score is present; any other error text falls through to the score checks.
        if (string.Equals(error, NoFaceError, StringComparison.Ordinal)) return IdentityScoreVerdict.NoFace;

        // Nothing on the line at all, or a value that cannot be compared: NaN
        // and the infinities are both treated as no score.
        return !ok || score is not double measured || double.IsNaN(measured) || double.IsInfinity(measured)
            ? IdentityScoreVerdict.Unavailable
            : IdentityScoreVerdict.Scored;
    }

    /// <summary>Whether an outcome has cleared a floor — scored, and at or above it.</summary>
    /// <remarks>
    /// The comparison is in one place because its arguments are one decision: a
    /// caller that paired the score with the floor itself could clear one and mark
    /// with another. When the outcome carries no score the answer is
    /// <see langword="null"/>, which a gate reads as its own measurement being
    /// absent, never as a frame that failed.
    /// </remarks>
    public static bool? MeetsFloor(IdentityScoreOutcome outcome, double floor)
    {
        ArgumentNullException.ThrowIfNull(outcome);

        // A non-finite floor makes the comparison a constant, so it is rejected.
        if (!double.IsFinite(floor)) throw new ArgumentOutOfRangeException(nameof(floor), floor, "A floor must be a finite number. A non-finite floor makes the comparison a constant: NaN and +Infinity read every likeness as 'not them', and -Infinity passes every one of them.");

        // Equality passes: a score of 0.363 against a floor of 0.363 returns true, a score of 0.30
        // returns false, and a NoFace outcome returns null even if a score is set.
        return outcome.Verdict == IdentityScoreVerdict.Scored && outcome.Score is double score
            ? score >= floor
            : null;
    }
}
