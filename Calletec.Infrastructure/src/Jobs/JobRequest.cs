namespace Calletec.Infrastructure.Jobs;

/// <summary>
/// A back-office job a supervised process will perform.
/// Kind is a string rather than an enum so a job boundary does not need a new
/// contract every time an evaluation strategy grows a fork.
/// </summary>
public sealed record JobRequest(string Kind)
{
    /// <summary>Everything the job supplies, by key.</summary>
    public IReadOnlyDictionary<string, string> Parameters { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// The evaluation pass this work is attributed to, so a reader can group one
    /// pass's events without guessing where one pass ended and the next began.
    /// </summary>
    public string? EntitlementPass { get; init; }
}
