using System.Security.Cryptography;
using System.Text;
using Calletec.Infrastructure.Models;

namespace Calletec.Infrastructure.Tests;

public sealed class VerifiedDownloaderTests : IDisposable
{
    private static readonly byte[] Good = Encoding.UTF8.GetBytes("the pinned model bytes");
    private static readonly byte[] Forged = Encoding.UTF8.GetBytes("the forged model bytes");

    private readonly string _root = Path.Combine(Path.GetTempPath(), "calletec-models-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try
        {
            Directory.Delete(_root, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    private sealed class Server(Dictionary<string, byte[]> files) : IDownloadTransport
    {
        public int Requests { get; private set; }

        public Task<DownloadResponse> SendAsync(DownloadRequest request, CancellationToken cancellationToken)
        {
            Requests++;
            return Task.FromResult(files.TryGetValue(request.Url.AbsoluteUri, out var bytes)
                ? new DownloadResponse(200, request.Url, new MemoryStream(bytes)) { TotalLength = bytes.Length }
                : new DownloadResponse(404, request.Url, new MemoryStream()));
        }
    }

    private static ModelArtifactDescriptor Artifact(params string[] fallbacks) => new()
    {
        Id = "face-detector",
        FileName = "face.onnx",
        ExpectedLength = Good.Length,
        ExpectedSha256 = Convert.ToHexStringLower(SHA256.HashData(Good)),
        Url = new Uri("https://models.test/face.onnx"),
        FallbackUrls = fallbacks.Select(address => new Uri(address)).ToArray(),
    };

    private string Destination => Path.Combine(_root, "face.onnx");

    [Fact]
    public async Task A_file_of_the_pinned_length_and_digest_is_admitted_and_then_found_present()
    {
        var server = new Server(new() { ["https://models.test/face.onnx"] = Good });
        var downloader = new VerifiedDownloader(server);

        var result = await downloader.DownloadAsync(Artifact(), Destination);
        Assert.Equal(DownloadState.Downloaded, result.State);
        Assert.Equal(Good, await File.ReadAllBytesAsync(Destination));
        Assert.True((await downloader.VerifyAsync(Artifact(), Destination)).IsValid);

        var again = await downloader.DownloadAsync(Artifact(), Destination);
        Assert.Equal(DownloadState.AlreadyPresent, again.State);
        Assert.Equal(1, server.Requests);
    }

    [Fact]
    public async Task A_wrong_file_is_refused_and_nothing_of_it_is_kept_but_a_fallback_with_the_right_bytes_is_taken()
    {
        var forged = new Server(new() { ["https://models.test/face.onnx"] = Forged });
        await Assert.ThrowsAsync<ArtifactVerificationException>(() => new VerifiedDownloader(forged).DownloadAsync(Artifact(), Destination));
        Assert.False(File.Exists(Destination));
        Assert.False(File.Exists(Destination + ".part"));

        var mirrored = new Server(new()
        {
            ["https://models.test/face.onnx"] = Forged,
            ["https://mirror.test/face.onnx"] = Good,
        });
        var result = await new VerifiedDownloader(mirrored).DownloadAsync(Artifact("https://mirror.test/face.onnx"), Destination);
        Assert.Equal(DownloadState.Downloaded, result.State);
        Assert.Equal(Good, await File.ReadAllBytesAsync(Destination));
    }

    [Theory]
    [InlineData("missing", VerificationState.Missing)]
    [InlineData("short", VerificationState.LengthMismatch)]
    [InlineData("forged", VerificationState.HashMismatch)]
    public async Task Verification_names_what_is_wrong_with_a_file_in_place(string what, VerificationState expected)
    {
        Directory.CreateDirectory(_root);
        if (what == "short")
        {
            await File.WriteAllBytesAsync(Destination, Good[..^1]);
        }
        else if (what == "forged")
        {
            await File.WriteAllBytesAsync(Destination, Forged);
        }

        var verification = await new VerifiedDownloader(new Server([])).VerifyAsync(Artifact(), Destination);
        Assert.Equal(expected, verification.State);
        Assert.False(verification.IsValid);
    }
}
