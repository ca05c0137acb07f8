/*
 * Locates a pinned uv executable under a runtime root. PathFor gives its location, and EnsureAsync
 * fetches and verifies it when it is absent, then returns a path.
 */
namespace Calletec.Infrastructure.Runtime;

public interface IStagedUv
{
    string PathFor(string runtimeRoot, string version);

    /// <summary>
    /// Ensures the pinned uv executable exists under <paramref name="runtimeRoot"/>, downloading the exact
    /// version's platform asset and verifying its SHA-256 when absent.
    /// </summary>
    Task<string> EnsureAsync(string runtimeRoot, string version, IProgress<string>? progress = null, CancellationToken cancellationToken = default);
}
