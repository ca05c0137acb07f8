using System.Formats.Tar;
using System.Security.Cryptography;
using Calletec.Core.Training;
using Calletec.Infrastructure.Transfer;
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

    private sealed class OneObject(string key, byte[] bytes) : IAssetTransport
    {
        public Task<long> GetLengthAsync(string k, CancellationToken cancellationToken = default) => Task.FromResult((long)bytes.Length);

        public Task AppendAsync(string k, long offset, ReadOnlyMemory<byte> chunk, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<RemoteAssetState> StatAsync(string k, CancellationToken cancellationToken = default) => Task.FromResult(new RemoteAssetState(k == key, bytes.Length, null));

        public Task<Stream> OpenReadAsync(string k, long offset, CancellationToken cancellationToken = default)
            => k == key ? Task.FromResult<Stream>(new MemoryStream(bytes)) : throw new FileNotFoundException(k);

        public Task<bool> DeleteAsync(string k, CancellationToken cancellationToken = default) => Task.FromResult(false);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Photographs_hydrate_unpacks_the_named_set_under_its_digest_and_keeps_nothing_that_does_not_match(bool damaged)
    {
        var source = Path.Combine(_dir, "set");
        Directory.CreateDirectory(source);
        File.WriteAllText(Path.Combine(source, "project.calletec.json"), "{}");
        File.WriteAllText(Path.Combine(source, "a.jpg"), "photo");
        var tar = new MemoryStream();
        TarFile.CreateFromDirectory(source, tar, includeBaseDirectory: false);
        var bytes = tar.ToArray();
        var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
        var key = "runs/r1/" + sha;
        var served = damaged ? bytes.Select((b, i) => i == 600 ? (byte)(b ^ 1) : b).ToArray() : bytes;
        var root = Path.Combine(_dir, "hydrated");
        var registry = new JobRunnerRegistry(() => [new PhotographHydrationJobRunner(() => new OneObject(key, served), () => new ModelHydrationRunnerOptions { ModelsRoot = root })]);
        registry.TryGet(PhotographHydrationJobKinds.Hydrate, out var run);
        var request = new JobRequest(PhotographHydrationJobKinds.Hydrate)
        {
            Parameters = new Dictionary<string, string> { [TrainingSetParameters.StoreKey] = key, [TrainingSetParameters.Sha256] = sha, [TrainingSetParameters.Length] = bytes.Length.ToString() },
        };

        var running = run(request, new RecordingContext(request), CancellationToken.None);
        if (damaged)
        {
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => running);
            Assert.Equal(PhotographHydrationJobRunner.DamagedSentence, e.Message);
            Assert.False(Directory.Exists(HydratedTrainingSet.DirectoryFor(root, sha)));
        }
        else
        {
            await running;
            Assert.Equal("photo", File.ReadAllText(Path.Combine(HydratedTrainingSet.DirectoryFor(root, sha), "a.jpg")));
            Assert.Equal(HydratedTrainingSet.DocumentPathFor(root, sha), HydratedTrainingSet.ResolveProjectPath(request, root));
        }
    }

    [Theory]
    [InlineData(0x80000000L, Calletec.Infrastructure.Hardware.SessionEndReason.SignOut)]
    [InlineData(0x1L, Calletec.Infrastructure.Hardware.SessionEndReason.CloseForUpdate)]
    [InlineData(0x0L, Calletec.Infrastructure.Hardware.SessionEndReason.Shutdown)]
    public void Windows_ending_the_session_is_read_as_sign_out_update_or_shutdown(long lParam, Calletec.Infrastructure.Hardware.SessionEndReason reason)
        => Assert.Equal(reason, SessionEndWindow.ReasonOf(lParam));
}
