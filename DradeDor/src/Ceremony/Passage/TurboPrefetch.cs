/*
 * Fetching the turbo render model while training runs: the prefetch reports its state, a
 * percentage and a line through progress updates. NoOpTurboPrefetch is the one the passage
 * registers by default: it fetches nothing and says so once.
 */
using Calletec.Infrastructure.Models;

namespace DradeDor.Ceremony.Passage;

/// <summary>One update of the prefetch: its state, percentage, what it says and the artifact.</summary>
public sealed record TurboPrefetchUpdate(
    TurboPrefetchState State,
    double Percent,
    string? Message,
    ModelArtifactDescriptor? Artifact = null);

public interface ITurboPrefetch
{
    /// <summary>Fetches the render model, reporting each change, until done or cancelled.</summary>
    Task RunAsync(IProgress<TurboPrefetchUpdate> progress, CancellationToken cancellationToken);
}

/// <summary>A prefetch that fetches nothing: the model comes by the machine's own download.</summary>
public sealed class NoOpTurboPrefetch : ITurboPrefetch
{
    public Task RunAsync(IProgress<TurboPrefetchUpdate> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(progress);
        cancellationToken.ThrowIfCancellationRequested();
        progress.Report(new TurboPrefetchUpdate(TurboPrefetchState.Idle, 0, null));
        return Task.CompletedTask;
    }
}
