namespace Calletec.Infrastructure.Jobs;

/// <summary>
/// Owns the "job kind to runner" map — decoupling <see cref="JobService"/>
/// from feature/pipeline namespaces entirely. A second registration of the
/// same kind throws at startup, the moment both providers are constructed, instead of
/// silently overwriting whichever one happened to win.
/// </summary>
public interface IJobRunnerRegistry
{
    /// <summary>Registers a runner for <paramref name="kind"/>, throwing if one is already registered.</summary>
    void Register(string kind, JobRunner runner);

    /// <summary>Looks up the registered runner for <paramref name="kind"/>, without throwing if none is registered.</summary>
    bool TryGet(string kind, out JobRunner runner);
}
