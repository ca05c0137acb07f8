namespace Calletec.Infrastructure.RunPod.Billing;

/// <summary>
/// When a measured rate takes over from the published one.
/// </summary>
public static class MeasuredRatePolicy
{
    /// <summary>
    /// A run count; the comparison against it lives with callers.
    /// </summary>
    public const int MeasuredRateAfterRuns = 5;
}
