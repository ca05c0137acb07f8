using Calletec.Core.Training;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Models;
using Calletec.Worker.Hosting;
using Calletec.Worker.Hydration;

namespace Calletec.Worker.Tests;

public sealed class HydrationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calletec-hydrate-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private sealed class Registry(params ModelArtifactDescriptor[] artifacts) : IModelRegistry
    {
        public IBaseModelProfile Profile { get; } = new Krea2Profile();

        public IReadOnlyList<ModelArtifactDescriptor> Artifacts => artifacts;

        public bool TryGet(string id, out ModelArtifactDescriptor artifact)
        {
            artifact = artifacts.FirstOrDefault(a => a.Id == id)!;
            return artifact is not null;
        }
    }

    /// <summary>Fetches a file by writing its id, unless it is already there.</summary>
    private sealed class Downloader : IVerifiedDownloader
    {
        public Task<DownloadResult> DownloadAsync(ModelArtifactDescriptor artifact, string destinationPath, IProgress<JobProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            if (File.Exists(destinationPath))
                return Task.FromResult(new DownloadResult(artifact.Id, DownloadState.AlreadyPresent, destinationPath));
            File.WriteAllText(destinationPath, artifact.Id);
            return Task.FromResult(new DownloadResult(artifact.Id, DownloadState.Downloaded, destinationPath));
        }

        public Task<VerificationResult> VerifyAsync(ModelArtifactDescriptor artifact, string destinationPath, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }

    [Fact]
    public async Task Models_hydrate_brings_every_model_to_the_models_root_of_the_job_and_says_how_many_it_fetched()
    {
        var root = Path.Combine(_dir, "models");
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "vae.safetensors"), "here");
        var hydrator = new ModelHydrator(new Registry(
            new ModelArtifactDescriptor { Id = "dit-turbo-bf16", FileName = "dit.safetensors" },
            new ModelArtifactDescriptor { Id = "vae", FileName = "vae.safetensors" }), new Downloader());
        var registry = new JobRunnerRegistry(() => [new ModelHydrationJobRunner(() => hydrator, () => new ModelHydrationRunnerOptions { ModelsRootForJob = () => root, ModelsRoot = "/elsewhere" })]);
        registry.TryGet(ModelHydrationJobKinds.Hydrate, out var run);
        var request = new JobRequest(ModelHydrationJobKinds.Hydrate) { Parameters = new Dictionary<string, string> { [ModelHydrationParameters.ForKind] = "render" } };
        var context = new RecordingContext(request);

        await run(request, context, CancellationToken.None);

        Assert.Equal("dit-turbo-bf16", File.ReadAllText(Path.Combine(root, "dit.safetensors")));
        Assert.Equal("The models for render are here; 1 fetched.", context.Reports[^1].Message);
    }

    [Theory]
    [InlineData(0x80000000L, Calletec.Infrastructure.Hardware.SessionEndReason.SignOut)]
    [InlineData(0x1L, Calletec.Infrastructure.Hardware.SessionEndReason.CloseForUpdate)]
    [InlineData(0x0L, Calletec.Infrastructure.Hardware.SessionEndReason.Shutdown)]
    public void Windows_ending_the_session_is_read_as_sign_out_update_or_shutdown(long lParam, Calletec.Infrastructure.Hardware.SessionEndReason reason)
        => Assert.Equal(reason, SessionEndWindow.ReasonOf(lParam));
}
