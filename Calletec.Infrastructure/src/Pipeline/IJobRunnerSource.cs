namespace Calletec.Infrastructure.Pipeline;

using Jobs;

/// <summary>
/// Lets feature/pipeline-side code contribute job runners into the map without the main process
/// registration surface ever naming a concrete feature's types, so
/// <see cref="IJobRunnerRegistry"/>'s own duplicate-registration guard catches the same kind
/// being added in two places.
/// </summary>
public interface IJobRunnerSource
{
    /// <summary>
    /// Each source calls Register on the registry for its kinds, and a kind another source already
    /// registered makes that call throw.
    /// </summary>
    void RegisterInto(IJobRunnerRegistry registry);
}
