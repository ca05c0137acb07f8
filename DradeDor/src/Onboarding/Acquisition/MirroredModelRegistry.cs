/*
 * The model registry with its addresses pointed at a mirror on this machine (the model-host
 * stand-in, stubs/model-server), set by CALLETEC_MODEL_MIRROR_URL: https://<host>/<path> becomes
 * <mirror>/<host>/<path>. Only the addresses move; every file keeps its expected length and SHA-256,
 * so what the mirror serves is checked as the real host's bytes would be.
 */
using Calletec.Core.Training;
using Calletec.Infrastructure.Models;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>A registry whose files are fetched from a mirror.</summary>
public sealed class MirroredModelRegistry : IModelRegistry
{
    /// <summary>The setting that names the mirror.</summary>
    public const string MirrorEnvVar = "CALLETEC_MODEL_MIRROR_URL";

    private readonly IModelRegistry _inner;
    private readonly Dictionary<string, ModelArtifactDescriptor> _byId;

    public MirroredModelRegistry(IModelRegistry inner, Uri mirror)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(mirror);
        _inner = inner;
        Artifacts = [.. inner.Artifacts.Select(artifact => artifact with
        {
            Url = artifact.Url is { } url ? On(mirror, url) : null,
            FallbackUrls = [],
        })];
        _byId = Artifacts.ToDictionary(artifact => artifact.Id, StringComparer.Ordinal);
    }

    /// <summary>The mirror the setting names; null when it is unset or not an http(s) address.</summary>
    public static Uri? FromEnvironment() =>
        Environment.GetEnvironmentVariable(MirrorEnvVar) is { Length: > 0 } value
        && Uri.TryCreate(value, UriKind.Absolute, out var mirror)
        && (mirror.Scheme == Uri.UriSchemeHttp || mirror.Scheme == Uri.UriSchemeHttps)
            ? mirror
            : null;

    public IBaseModelProfile Profile => _inner.Profile;

    public IReadOnlyList<ModelArtifactDescriptor> Artifacts { get; }

    public bool TryGet(string id, out ModelArtifactDescriptor artifact) => _byId.TryGetValue(id, out artifact!);

    private static Uri On(Uri mirror, Uri url)
    {
        var root = mirror.AbsoluteUri.EndsWith('/') ? mirror.AbsoluteUri : mirror.AbsoluteUri + "/";
        return new Uri(root + url.Host + url.PathAndQuery);
    }
}
