/*
 * Picks the uv executable path without downloading anything. A non-empty CALLETEC_UV value is
 * returned first, then the staged location StagedUv would use for the pinned version, and
 * otherwise the bare name uv. StagedUv receives a downloader that throws on every call, since only
 * PathFor is used.
 */
using Calletec.Infrastructure.Models;

namespace Calletec.Infrastructure.Runtime;

/// <summary>
/// Where the uv executable that builds and runs Calletec's managed environments comes from.
/// </summary>
/// <remarks>
/// <para>
/// An explicit <see cref="ExecutableEnvVar"/> always wins, for a developer or deployment pinning
/// a build of their own.
/// </para>
/// <para>
/// Otherwise the pinned uv Calletec carries for this platform, staged under the runtime folder,
/// is used. Where no pinned build exists for this platform, the bare name is returned so the
/// process searches its PATH.
/// </para>
/// </remarks>
public static class UvResolution
{
    /// <summary>Names an explicit uv executable and takes precedence over everything else.</summary>
    public const string ExecutableEnvVar = "CALLETEC_UV";

    /// <summary>The bare name, used where no pinned build exists, so a process searches its PATH.</summary>
    private const string UvFileName = "uv";

    /// <summary>Resolves the uv executable to use, without downloading anything.</summary>
    public static string Resolve(string runtimeRoot)
    {
        // A blank runtime root throws even when the environment variable would have answered.
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeRoot);

        var explicitExecutable = Environment.GetEnvironmentVariable(ExecutableEnvVar);
        // An empty value counts as unset; a set value is returned as is, with no check that the
        // file exists.
        if (!string.IsNullOrEmpty(explicitExecutable))
            return explicitExecutable;

        // The staged path is returned whether or not the executable has been staged yet. The bare
        // name is used only where StagedUv has no distribution for this platform.
        return new StagedUv(NoTransfer.Instance).PathFor(runtimeRoot, UvDistributions.PinnedVersion)
            ?? UvFileName;
    }

    /// <summary>
    /// Downloader that always throws if used, so resolution, which promises never to download,
    /// fails loudly if a future change starts doing so rather than quietly.
    /// </summary>
    private sealed class NoTransfer : IVerifiedDownloader
    {
        /// <summary>
        /// One shared instance suffices, since it holds no state.
        /// </summary>
        public static NoTransfer Instance { get; } = new();
        /// <summary>
        /// Both members throw as soon as they are called rather than returning a faulted task.
        /// </summary>
        public Task<DownloadResult> DownloadAsync(ModelArtifactDescriptor artifact, string destinationPath, IProgress<Calletec.Infrastructure.Jobs.JobProgress>? progress = null, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException("Resolving where uv lives never downloads it.");
        public Task<VerificationResult> VerifyAsync(ModelArtifactDescriptor artifact, string destinationPath, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException("Resolving where uv lives never verifies it.");
    }
}
