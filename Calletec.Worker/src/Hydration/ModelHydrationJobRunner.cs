/*
 * Runs models-hydrate: every model file the registry lists is brought to the models root (or
 * checked there) through the model hydrator, whose download progress becomes the job's. The
 * kind the models are for (forKind) is named in the final message.
 */
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;

namespace Calletec.Worker.Hydration;

public sealed class ModelHydrationJobRunner : IJobRunnerSource
{
    public const string NoModelsRootSentence =
        "The models could not be fetched because this worker has no models folder. Nothing has been changed.";

    private readonly Func<ModelHydrator> _hydrator;
    private readonly Func<ModelHydrationRunnerOptions> _options;

    public ModelHydrationJobRunner(Func<ModelHydrator> hydrator, Func<ModelHydrationRunnerOptions> options)
    {
        ArgumentNullException.ThrowIfNull(hydrator);
        ArgumentNullException.ThrowIfNull(options);
        _hydrator = hydrator;
        _options = options;
    }

    public void RegisterInto(IJobRunnerRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        registry.Register(ModelHydrationJobKinds.Hydrate, new JobRunner(RunAsync));
    }

    /// <summary>The models root a job hydrates into: the per-job answer first, else the fixed one.</summary>
    internal static string? RootOf(ModelHydrationRunnerOptions options)
        => options.ModelsRootForJob?.Invoke() is { Length: > 0 } forJob ? forJob : options.ModelsRoot;

    private async Task RunAsync(JobRequest request, IJobContext context, CancellationToken cancellationToken)
    {
        var root = RootOf(_options());
        if (string.IsNullOrWhiteSpace(root))
            throw new InvalidOperationException(NoModelsRootSentence);
        Directory.CreateDirectory(root);
        var progress = new SynchronousProgress<JobProgress>(context.Report);
        var results = await _hydrator().HydrateAsync(root, progress, cancellationToken).ConfigureAwait(false);
        var forKind = request.Parameters.GetValueOrDefault(ModelHydrationParameters.ForKind);
        var fetched = results.Count(result => result.State == DownloadState.Downloaded);
        context.Report(new JobProgress
        {
            Phase = "models-hydrate",
            Percent = 100,
            Done = true,
            Message = (forKind is { Length: > 0 } ? $"The models for {forKind} are here" : "The models are here")
                + (fetched == 0 ? "." : $"; {fetched} fetched."),
            LogLines = results.Select(result => $"{result.Id}: {result.State}").ToArray(),
        });
    }
}
