namespace Calletec.Infrastructure.Jobs;

/// <summary>
/// Work admitted to <see cref="IJobService"/>: its kind and parameters, which are journaled, and
/// the delegate that performs it.
/// </summary>
public sealed record JobSubmission(string Kind, Func<IJobContext, Task> Work)
{
    public IReadOnlyDictionary<string, string> Parameters { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
}
