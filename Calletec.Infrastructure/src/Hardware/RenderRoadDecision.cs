namespace Calletec.Infrastructure.Hardware;

/// <summary>
/// Where a render runs: on this machine or on a rented card, and why. <see cref="NoRule"/> is the
/// answer when nothing decides: the render stays here.
/// </summary>
public sealed record RenderRoadDecision(bool IsLocal, string Reason)
{
    public static RenderRoadDecision NoRule { get; } = new(true, "no render road is set up");
}
