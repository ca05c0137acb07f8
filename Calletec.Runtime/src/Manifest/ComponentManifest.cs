/*
 * Records describe a runtime component's install plan: its Python packages and their indexes, the
 * torch wheel policy, exclusions and disk sizes. System.Text.Json ignores the peak size, the
 * resting size and the platform skips, so they can only be set in code. A manifest read from JSON
 * alone therefore reports zero for both sizes, and RoomBytes and StaysBytes both equal
 * InstalledBytes.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using Calletec.Runtime;

namespace Calletec.Runtime.Manifest;

public sealed record PythonPackage(
    string Name,
    string VersionSpec = "",
    Uri? DirectUrl = null,
    string? ContentHash = null,
    string? SourceRevision = null)
{
    /// <summary>
    /// Derived from DirectUrl, so it is kept out of JSON; a package that has both a version spec
    /// and a URL still counts as direct.
    /// </summary>
    [JsonIgnore]
    public bool IsDirect => DirectUrl is not null;
}

public sealed record PackageIndex(string Name, Uri Url);

/// <summary>
/// CPU wheel fallback stays off unless a manifest sets it.
/// </summary>
public sealed record TorchPolicy(
    Uri CudaIndexUrl,
    bool AllowCpuWheelFallback = false);

public sealed record ComponentManifest
{
    public required RuntimeComponent Component { get; init; }
    public required string LockId { get; init; }
    /// <summary>
    /// This is the only size read from JSON; with PeakBytes 0 and InstalledBytes 500, RoomBytes is
    /// 500.
    /// </summary>
    public long InstalledBytes { get; init; }

    /// <summary>
    /// Peak disk the install reaches during the build (the worst-case resource window).
    /// </summary>
    [JsonIgnore]
    public long PeakBytes { get; init; }

    /// <summary>
    /// Disk the component keeps once fully installed.
    /// </summary>
    [JsonIgnore]
    public long RestingBytes { get; init; }

    /// <summary>
    /// Worst-case space an install must guarantee. Prefers the measured
    /// <see cref="PeakBytes" />; a manifest that declares none falls back to
    /// <see cref="InstalledBytes" />.
    /// </summary>
    [JsonIgnore]
    public long RoomBytes => PeakBytes > 0 ? PeakBytes : InstalledBytes;

    /// <summary>
    /// The resting footprint, with the same fall-back.
    /// </summary>
    [JsonIgnore]
    public long StaysBytes => RestingBytes > 0 ? RestingBytes : InstalledBytes;

    /// <summary>
    /// These collections stay empty, not null, when their property is absent from the JSON.
    /// </summary>
    public IReadOnlyList<PythonPackage> Packages { get; init; } = [];
    public IReadOnlyList<PackageIndex> Indexes { get; init; } = [];
    public TorchPolicy? Torch { get; init; }
    public Uri? CpuTorchIndex { get; init; }
    public IReadOnlyList<string> Excludes { get; init; } = [];

    /// <summary>
    /// Packages the selected backend's lock declares inert on this platform — their resolution envelope excluded the machine. Distinct
    /// from <see cref="Excludes" />: those were refused, these never asked.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<PlatformSkip> PlatformSkips { get; init; } = [];
}
