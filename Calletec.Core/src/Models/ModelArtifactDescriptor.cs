/*
 * One model file the app fetches or checks: where it comes from, its expected length and SHA-256,
 * the runtime component that uses it and whether training needs it. It lives in Core so every
 * part (the model registry, the hydrator, the app's download list) reads the same record; its
 * namespace is the one those callers import.
 */
namespace Calletec.Infrastructure.Models;

/// <summary>A model file, by id, with its expected bytes and its source.</summary>
public sealed record ModelArtifactDescriptor
{
    public required string Id { get; init; }

    /// <summary>The file's name in the model store.</summary>
    public required string FileName { get; init; }

    public string Description { get; init; } = string.Empty;

    /// <summary>The runtime component (or feature) the file serves, such as "training" or "backend".</summary>
    public string Component { get; init; } = string.Empty;

    /// <summary>Whether training cannot start without it.</summary>
    public bool Required { get; init; }

    public long ExpectedLength { get; init; }

    /// <summary>Lower-case hex SHA-256 of the whole file.</summary>
    public string? ExpectedSha256 { get; init; }

    /// <summary>Where the file is fetched from; null for a file that is never downloaded.</summary>
    public Uri? Url { get; init; }

    /// <summary>Other places the same bytes may be fetched from, tried in order.</summary>
    public IReadOnlyList<Uri> FallbackUrls { get; init; } = [];

    /// <summary>The SPDX id (or LicenseRef) the file is published under.</summary>
    public string? Licence { get; init; }

    /// <summary>A vendored file that is only checked, never fetched.</summary>
    public bool VerifyOnly { get; init; }

    /// <summary>Fetched in the background after setup rather than during it.</summary>
    public bool StagedInBackground { get; init; }

    /// <summary>Whether the file can be fetched at all.</summary>
    public bool IsDownloadable => Url is not null && !VerifyOnly;

    /// <summary>Whether setup waits for this file.</summary>
    public bool BlocksSetup => Required && !StagedInBackground;
}
