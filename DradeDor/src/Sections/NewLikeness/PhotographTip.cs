/*
 * Carries the verdict and text for the label under one photograph, and the flags and spoken line
 * made from them.
 */
using DradeDor.Wizard;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// What the label under a photograph on the first screen says about it.
/// </summary>
public sealed record PhotographTip(
    PhotographTipVerdict Verdict,
    string Heading,
    string? Score,
    string Why,
    string Ask)
{
    public bool Trains => Verdict == PhotographTipVerdict.WillTrain;
    public bool IsSetAside => Verdict == PhotographTipVerdict.SetAside;
    public bool Refused => Verdict == PhotographTipVerdict.WillNotTrain;

    /// <summary>The label read as one line, leaving out the empty parts.</summary>
    public string Spoken => string.Join(' ', new[] { Heading + ".", Score is null ? null : Score + ".", Why, Ask }.Where(part => !string.IsNullOrEmpty(part)));
}
