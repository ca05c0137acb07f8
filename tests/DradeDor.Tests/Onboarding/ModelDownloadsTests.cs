/*
 * Runs the setup screen's model download step against a real HTTP download from a loopback
 * HttpListener. One artifact is registered with an expected length and a SHA-256 digest, and the
 * step has a saved data root, a this-machine compute intent and a probe that always reports space.
 * A body whose digest matches has to land at work/models/model.bin, and one that does not has to
 * fail and leave no file there.
 */
using System.Net;
using System.Security.Cryptography;
using Calletec.Core.Training;
using Calletec.Infrastructure.Models;
using DradeDor.Navigation;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.Settings;
using DradeDor.Tests.Start;

namespace DradeDor.Tests.Onboarding;

/// <summary>The model downloads of the setup screen, from a loopback file server, checked by length and SHA-256.</summary>
public sealed class ModelDownloadsTests
{
    private sealed class Room : IFreeSpaceProbe
    {
        /// <summary>
        /// Reports 500 GB free on root for every path, so space checks never block the download.
        /// </summary>
        public long? GetAvailableFreeBytes(string path) => 500_000_000_000;

        public string? GetVolumeRoot(string path) => "/";
    }

    private sealed class Registry(params ModelArtifactDescriptor[] artifacts) : IModelRegistry
    {
        public IBaseModelProfile Profile { get; } = new Krea2Profile();

        public IReadOnlyList<ModelArtifactDescriptor> Artifacts => artifacts;

        public bool TryGet(string id, out ModelArtifactDescriptor artifact)
        {
            // FirstOrDefault gives null for an unknown id, and the return value reports that case
            // as false.
            artifact = artifacts.FirstOrDefault(a => a.Id == id)!;
            return artifact is not null;
        }
    }

    /// <summary>Serves one body at /model.bin on a loopback port until disposed.</summary>
    private sealed class FileServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public FileServer(byte[] body)
        {
            int port = Random.Shared.Next(20_000, 60_000);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Url = new Uri($"http://127.0.0.1:{port}/model.bin");
            // Serves the same body with its length set for every request, whatever the path.
            // Closing the listener makes GetContextAsync throw, which ends the loop.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }

        public Uri Url { get; }

        public void Dispose() => _listener.Close();
    }

    private static async Task<DownloadArtifactRow> DownloadAsync(TempProfile profile, byte[] served, string expectedSha256)
    {
        using var server = new FileServer(served);
        var artifact = new ModelArtifactDescriptor
        {
            Id = "face-embedder-sface",
            FileName = "model.bin",
            Description = "A checked model file.",
            Component = "backend",
            Required = true,
            ExpectedLength = served.Length,
            ExpectedSha256 = expectedSha256,
            Url = server.Url,
        };
        // The data root is saved at work under the profile and created, because the step writes
        // into its models folder.
        var store = new JsonDataRootStore(profile);
        store.Save(DataRootLayout.For(Path.Combine(profile.Root, "work")));
        DataRootLayout.For(Path.Combine(profile.Root, "work")).EnsureCreated();
        var intent = new JsonComputeIntentStore(profile);
        intent.Save(ComputeIntent.ThisMachine);
        using var transport = new HttpClientDownloadTransport();
        var step = new DownloadManagerStep(
            new Registry(artifact), new VerifiedDownloader(transport, new Room()), new Room(), store,
            new FileSystemDownloadStagingProbe(), profile, new InlineUiDispatcher(), TimeProvider.System,
            new BandwidthThrottle(TimeProvider.System), new JsonSettingsStore(profile),
            computeIntent: intent, machineCanHostCuda: true);

        step.Enter(WizardDirection.Forward);
        // The row is polled for up to 200 waits of 25 ms, about five seconds, until it completes
        // or fails. Otherwise it is returned as it stands, and the caller's assert shows its
        // status text.
        await step.RunTask!;
        var row = step.Rows.Single();
        for (int i = 0; i < 200 && !row.IsComplete && !row.IsFailed; i++)
        {
            await Task.Delay(25);
        }

        return row;
    }

    [Fact]
    public async Task A_model_comes_home_from_the_file_server_and_passes_its_checks()
    {
        using var profile = new TempProfile();
        var body = RandomNumberGenerator.GetBytes(64 * 1024);

        // A 64 KiB random body with its correct lowercase hex SHA-256 has to arrive byte for byte.
        var row = await DownloadAsync(profile, body, Convert.ToHexStringLower(SHA256.HashData(body)));

        Assert.True(row.IsComplete, row.StatusText);
        Assert.Equal(body, File.ReadAllBytes(Path.Combine(profile.Root, "work", "models", "model.bin")));
    }

    [Fact]
    public async Task A_served_file_that_does_not_match_its_digest_is_refused()
    {
        using var profile = new TempProfile();
        var body = RandomNumberGenerator.GetBytes(64 * 1024);

        // The length still matches, but the 64-zero digest does not, so the step fails and no
        // model.bin is left at the final path.
        var row = await DownloadAsync(profile, body, new string('0', 64));

        Assert.True(row.IsFailed, row.StatusText);
        Assert.False(File.Exists(Path.Combine(profile.Root, "work", "models", "model.bin")));
    }
}
