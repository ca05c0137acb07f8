/*
 * Describes a job by its kind, its string parameters and an optional EntitlementPass, and the
 * parameters default to an empty dictionary.
 */
namespace Calletec.Infrastructure.Jobs;

public sealed record JobRequest(string Kind)
{
    public IReadOnlyDictionary<string, string> Parameters { get; init; } = new Dictionary<string, string>();
    public string? EntitlementPass { get; init; }
}
