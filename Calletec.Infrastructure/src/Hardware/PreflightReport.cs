/*
 * Builds the pre-run readiness report: factory helpers create runtime states, and the report
 * derives one overall tier from its rows.
 */
using Calletec.Core.Training;

namespace Calletec.Infrastructure.Hardware;

public sealed record RuntimeReadiness(RuntimeState State, string? Detail)
{
    public static RuntimeReadiness Unknown { get; } = new(RuntimeState.Unknown, null);
    public static RuntimeReadiness Ready(string? detail = null) => new(RuntimeState.Ready, detail);
    public static RuntimeReadiness Unhealthy(string detail) => new(RuntimeState.Unhealthy, detail);
    public static RuntimeReadiness NotProvisioned(string detail) => new(RuntimeState.NotProvisioned, detail);
}

public sealed record PreflightRow(string Check, ResourceTier Status, string Detail, string? Fix = null);

public sealed record PreflightReport(IReadOnlyList<PreflightRow> Rows)
{
    /// <summary>
    /// Min returns the lowest Status, so this relies on ResourceTier ordering worse tiers below
    /// Green.
    /// </summary>
    public ResourceTier Overall => Rows.Count == 0 ? ResourceTier.Pass : Rows.Min(static row => row.Status);
}
