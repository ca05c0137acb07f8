/*
 * One RunPod network volume a rented run reads from and writes to: its id, the data centre it was
 * made in, and how it is held (mounted on the card, adopted from an earlier run, the standing
 * store, or a render session's). The names this install gives its volumes carry the install's
 * tag, so a later sweep can tell its own stores from another install's; a job names its store
 * through two parameters, read back with TryRead.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Calletec.Infrastructure.RunPod;

/// <summary>A network volume a rented run uses as its store.</summary>
public sealed record RentedRunStore
{
    /// <summary>The parameter that names a run's store volume.</summary>
    public const string VolumeKey = "rented.storeVolume";

    /// <summary>The parameter that names the data centre of a run's store.</summary>
    public const string DataCentreKey = "rented.storeDataCentre";

    /// <summary>The parameter that marks a run's store as the standing store.</summary>
    public const string StandingKey = "rented.storeStanding";

    /// <summary>What every volume this app makes is named with first.</summary>
    public const string NamePrefix = "calletec-";

    /// <summary>What a standing store's name carries after the prefix.</summary>
    public const string StandingMark = "standing-";

    /// <summary>The size a run's store is made with, in GB.</summary>
    public const int RunStoreGigabytes = 10;

    /// <summary>What RunPod bills a gigabyte of network volume a month, in USD.</summary>
    public const decimal MonthlyCostPerGbUsd = 0.07m;

    /// <summary>What a run's store of <see cref="RunStoreGigabytes"/> costs a month while it exists.</summary>
    public static decimal MonthlyCostUsd => RunStoreGigabytes * MonthlyCostPerGbUsd;

    public RentedRunStore(string volumeId, string dataCentre, bool mounted, bool adopted, bool standing, bool session = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(volumeId);
        ArgumentNullException.ThrowIfNull(dataCentre);
        VolumeId = volumeId.Trim();
        DataCentre = dataCentre.Trim();
        Mounted = mounted;
        Adopted = adopted;
        Standing = standing;
        Session = session;
    }

    /// <summary>The network volume's id, also the bucket its S3 API answers to.</summary>
    public string VolumeId { get; }

    /// <summary>The data centre the volume lives in; empty when RunPod did not say.</summary>
    public string DataCentre { get; }

    /// <summary>True when the volume is attached to the running card at a fixed path.</summary>
    public bool Mounted { get; }

    /// <summary>True when the run took over a volume an earlier run had made.</summary>
    public bool Adopted { get; }

    /// <summary>True for the standing store kept between runs.</summary>
    public bool Standing { get; }

    /// <summary>True for a render session's store, kept while frames are still being rendered.</summary>
    public bool Session { get; }

    /// <summary>How the store is spoken of to a person.</summary>
    public string Describe(int gigabytes) =>
        string.Format(
            CultureInfo.InvariantCulture,
            "a {0} GB store{1}",
            gigabytes,
            DataCentre.Length > 0 ? " in " + DataCentre : string.Empty);

    /// <summary>A run's store name: the prefix, the install's tag and a fresh token.</summary>
    public static string NameFor(string install, string token) =>
        NamePrefix + Required(install, nameof(install)) + "-" + Required(token, nameof(token));

    /// <summary>A standing store's name: the prefix, the standing mark, the install's tag and a token.</summary>
    public static string StandingNameFor(string install, string token) =>
        NamePrefix + StandingMark + Required(install, nameof(install)) + "-" + Required(token, nameof(token));

    /// <summary>Whether a volume's name is one this app gives.</summary>
    public static bool IsOurs(string? name) =>
        name is not null && name.StartsWith(NamePrefix, StringComparison.Ordinal);

    /// <summary>Whether a volume's name is a standing store's.</summary>
    public static bool IsAStandingName(string? name) =>
        IsOurs(name) && name!.AsSpan(NamePrefix.Length).StartsWith(StandingMark, StringComparison.Ordinal);

    /// <summary>Whether a value is an install tag: twelve lower-case hex characters.</summary>
    public static bool IsAnInstallTag([NotNullWhen(true)] string? tag) =>
        tag is { Length: 12 } && tag.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>The install tag a volume's name carries; null for an untagged (older) name or one not ours.</summary>
    public static string? InstallOf(string? name)
    {
        if (!IsOurs(name))
            return null;
        var rest = name!.Substring(NamePrefix.Length);
        if (rest.StartsWith(StandingMark, StringComparison.Ordinal))
            rest = rest.Substring(StandingMark.Length);
        var dash = rest.IndexOf('-', StringComparison.Ordinal);
        var tag = dash < 0 ? null : rest[..dash];
        return IsAnInstallTag(tag) ? tag : null;
    }

    /// <summary>The store a job's parameters name, if they name one.</summary>
    public static bool TryRead(IReadOnlyDictionary<string, string>? parameters, [NotNullWhen(true)] out RentedRunStore? store)
    {
        store = null;
        if (parameters is null
            || !parameters.TryGetValue(VolumeKey, out var volume)
            || string.IsNullOrWhiteSpace(volume))
            return false;
        parameters.TryGetValue(DataCentreKey, out var dataCentre);
        var standing = parameters.TryGetValue(StandingKey, out var flag)
            && string.Equals(flag, "true", StringComparison.OrdinalIgnoreCase);
        store = new RentedRunStore(volume, dataCentre ?? string.Empty, mounted: false, adopted: false, standing);
        return true;
    }

    private static string Required(string value, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, name);
        return value.Trim();
    }
}
