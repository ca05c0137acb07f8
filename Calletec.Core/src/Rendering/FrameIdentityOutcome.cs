/*
 * Lifts a scorer's outcome into the verdict-and-score pair kept for one frame, normalising it so
 * that only a Scored verdict ever carries a score, and that score is finite.
 */
namespace Calletec.Core.Rendering;

/// <summary>What the identity gate learned about one rendered frame — the verdict it passed itself,
/// paired with the cosine when it computed one.</summary>
/// <remarks>
/// <para>A value, not an exception. A photo with no face in it is a normal thing
/// for a generative model to produce, so it is carried as its own verdict.</para>
/// </remarks>
public sealed record FrameIdentityOutcome(IdentityScoreVerdict Verdict, double? Score)
{
    /// <summary>The outcome when there is nothing to learn from — the scorer the
    /// gate is built without.</summary>
    public static FrameIdentityOutcome Unavailable { get; } = new(IdentityScoreVerdict.Unavailable, null);

    /// <summary>Lifts a scorer outcome to the gate's answer about a frame — its
    /// verdict, which it passed itself — carrying the score with it.</summary>
    public static FrameIdentityOutcome For(IdentityScoreOutcome? outcome)
    {
        if (outcome is null) return Unavailable;
        // NoFace and Unavailable keep their verdict but lose any score, so (NoFace, 0.4) becomes
        // (NoFace, null).
        if (outcome.Verdict != IdentityScoreVerdict.Scored) return new FrameIdentityOutcome(outcome.Verdict, null);
        // A Scored verdict without a finite score, such as NaN, is downgraded to the shared
        // Unavailable rather than kept as Scored.
        return outcome.Score is double score
            && double.IsFinite(score)
            ? new FrameIdentityOutcome(IdentityScoreVerdict.Scored, score)
            : Unavailable;
    }
}
