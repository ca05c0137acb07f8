/*
 * The Scenes screen's hold on identity scoring. The worker scores each rendered frame against the
 * likeness and hands the outcome back with the job's last progress frame (IdentityOutcomes); the
 * screen reads it from there, so nothing on this side scores.
 */
namespace DradeDor.Sections.Scenes;

/// <summary>Identity scoring as the Scenes screen holds it; the worker does the scoring.</summary>
public sealed class FrameIdentityScoring
{
}
