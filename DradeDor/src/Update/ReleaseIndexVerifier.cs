/*
 * Judges a signed JSON release index before an update package or installer is acted on. Decide and
 * DecideSetup both start with ReadSigned. It bounds the body and checks its Ed25519 signature
 * against the built-in keys in turn. Only then does it parse the body, handing back the package
 * rows and the index version, or a refusal. Decide holds the index and the offered full package
 * against the installed version, needs a signed row for the full package through Vouches, and
 * grades the deltas as one group, while DecideSetup picks the single installer row for the
 * platform. Both return a ReleaseIndexDecision, which ApplyOrThrow turns into either the apply
 * call or an UpdateRefusedException.
 */
using Calletec.Core.Licensing.Ed25519;
using System.Security.Cryptography;
using System.Text.Json;
using Velopack;

namespace DradeDor.Update;

/// <summary>
/// Decides whether a built-in update feed is one the build can install, from nothing but a
/// download, the installed version, and what the signed index says.
///
/// The foreign mode has no appcast and no licence, so the shape of the other modes' security is
/// rebuilt one level up: instead of Velopack's signed release feed, a short JSON index signed
/// Ed25519 with an offline key and compiled into every build that can act on it. Everything on
/// top of that signature is the same as the other modes: the index is only believed if its
/// version presses forward from what is installed, and an offer is only acted on if the index
/// names exactly the file the feed offered and that file's SHA-256. A server that can serve a
/// file can serve the index and the file together, so the signature is what the hash is anchored
/// to; a hash that does not match that file is refused, not installed.
/// </summary>
internal static class ReleaseIndexVerifier
{
    /// <summary>
    /// The most the index is read to be. A release index is a page of file names and hashes;
    /// a body larger than this is not one and is refused rather than parsed.
    /// </summary>
    internal const int MaxIndexBytes = 262_144; // 256 KiB

    /// <summary>
    /// The installer row's <c>type</c>. The full and delta rows are the patch download instead,
    /// under the same index signature.
    /// </summary>
    public const string SetupType = "setup";

    /// <summary>
    /// This host's platform, as the index names it. Null where the host is neither: such a host
    /// is never offered a package rather than offered the wrong one.
    /// </summary>
    public static string? CurrentPlatform =>
        OperatingSystem.IsWindows() ? "win" :
        OperatingSystem.IsLinux() ? "linux" :
        null;

    /// <summary>
    /// Verifies the index signature, then decides whether the <paramref name="offered"/> package
    /// may be applied on this machine. The package bytes themselves are not judged here — the
    /// caller, which downloaded them, checks them against <see cref="ReleaseIndexPackageDocument.Sha256"/>
    /// the index names, and says so by how it reports the result.
    /// </summary>
    public static ReleaseIndexDecision Decide(
        ReadOnlySpan<byte> indexUtf8,
        ReadOnlySpan<byte> signature,
        string installedVersion,
        string? platform,
        ReleaseIndexAsset full,
        IReadOnlyList<ReleaseIndexAsset> deltas,
        IReadOnlyList<byte[]> trustedPublicKeys,
        IEd25519SignatureAlgorithm algorithm)
    {
        // The keys and algorithm are null-checked inside ReadSigned, so both entry points share
        // those checks.
        ArgumentNullException.ThrowIfNull(deltas);

        // A non-null result is already a refusal and is returned as it is; otherwise packages and
        // indexVersion are both set, and the null-forgiving reads below rely on that.
        var read = ReadSigned(indexUtf8, signature, trustedPublicKeys, algorithm, out var packages, out var indexVersion);
        if (read is not null) return read.Value;

        // An index that trails what is installed is not a release this machine should take:
        // the offer that named it is stale at best, an old feed held up at worst.
        var installed = Parse(installedVersion);
        // An unreadable installed or feed version is refused as unreadable, so the comparisons
        // below only ever see parsed versions.
        if (installed is null || Parse(full.Version) is null)
        {
            return Refuse(UpdateRefusal.IndexUnreadable, "The installed version or the feed's version could not be read.");
        }
        // Equal versions pass: installed 2.1.0 with index 2.1.0 and offer 2.1.0 continues, while
        // an index of 2.0.9 or an offer of 2.0.9 is refused.
        if (indexVersion! < installed || Parse(full.Version)! < installed)
        {
            return Refuse(UpdateRefusal.IndexOlderThanInstalled);
        }

        // Checked after the version tests, so on a host outside Windows and Linux a stale index is
        // still reported as stale first.
        if (platform is null) return Refuse(UpdateRefusal.IndexUnreadable, "This platform is not one the release index names.");
        // Vouches needs a full row with the same file name, platform, version and hash; any
        // mismatch lands in one of the two refusals below.
        if (!Vouches(packages!, platform, full))
        {
            // Is the listing no longer this version's, or is it anchored to bytes the index does
            // not know? A run past the signed version is the feed moving on, not tampering.
            if (indexVersion! > Parse(full.Version))
            {
                // An index of 3.0.0 against an offer of 2.5.0 is read as the feed moving on; an
                // index equal to the offer that still lacks the row falls through to the hash
                // refusal.
                return Refuse(UpdateRefusal.OfferOvertaken,
                    $"The signed index is for the newer release {indexVersion}, so it has no row for {full.FileName} {full.Version}: the offer was overtaken.");
            }
            return Refuse(UpdateRefusal.PackageHashMismatch,
                $"The signed index has no {platform} full row for {full.FileName} {full.Version} with the feed's SHA-256.");
        }

        // Deltas are all-or-nothing, exactly as the feed grades them: one the index does not
        // vouch for puts every delta aside rather than patching through it.
        var acceptedDeltas = deltas.Count > 0;
        // An empty delta list leaves acceptedDeltas false from the start, so no deltas means none
        // accepted, not all accepted.
        foreach (var delta in deltas)
        {
            // An asset in the delta list whose Type is not Delta also fails the group; otherwise
            // Vouches would look it up as a full row.
            if (delta.Type != ReleaseIndexAssetType.Delta || !Vouches(packages!, platform, delta))
            {
                acceptedDeltas = false;
                break;
            }
        }

        // Success carries no refusal or detail; the full package is already vouched for, and
        // DeltasAccepted reports only on the delta group.
        return new ReleaseIndexDecision(Refusal: null, Detail: null, DeltasVouched: acceptedDeltas);
    }

    /// <summary>
    /// Verifies the index signature, then decides whether an installer offered from a server may
    /// be run: the same trust as <see cref="Decide"/>, anchored to the installer's bytes rather
    /// than a version already on the disk. An installer runs with the user's authority and the
    /// installer is what places the runtime and the application, so everything else a serving is
    /// told is held up against this signed row before anything is run.
    /// </summary>
    /// <remarks>
    /// <paramref name="minimumVersion"/> is the oldest version that may be named – the version
    /// this serving is being installed <b>from</b>, so an installer that went with it installs.
    /// An index older than that is refused as it is in the updater, where there is an installed
    /// version to hold up against.
    /// </remarks>
    public static ReleaseIndexDecision DecideSetup(
        ReadOnlySpan<byte> indexUtf8,
        ReadOnlySpan<byte> signature,
        string? platform,
        string? minimumVersion,
        IReadOnlyList<byte[]> trustedPublicKeys,
        IEd25519SignatureAlgorithm algorithm,
        out ReleaseIndexSetup? setup)
    {
        // Set first so that every refusal below leaves the caller with no installer to run.
        setup = null;

        var read = ReadSigned(indexUtf8, signature, trustedPublicKeys, algorithm, out var packages, out var indexVersion);
        if (read is not null) return read.Value;

        // With no minimum, the index's version has no lower bound and is bounded only by its
        // signature.
        if (minimumVersion is not null)
        {
            var minimum = Parse(minimumVersion);
            if (minimum is null)
            {
                return Refuse(UpdateRefusal.IndexUnreadable, $"The oldest version that may be installed, '{minimumVersion}', could not be read.");
            }
            // Equal to the minimum passes: index 4.2.0 with minimum 4.2.0 continues, 4.1.9 is
            // refused under the installed-version reason.
            if (indexVersion! < minimum)
            {
                return Refuse(UpdateRefusal.IndexOlderThanInstalled, $"The signed index is for {indexVersion}, older than {minimum}.");
            }
        }

        // Exactly one installer row for this platform: two are ambiguous, and neither is run.
        ReleaseIndexPackageDocument? row = null;
        // Rows are matched on type and platform only; version, file and hash are checked once a
        // single row is found.
        foreach (var candidate in packages!)
        {
            if (!string.Equals(candidate.Type, SetupType, StringComparison.Ordinal)
                || !string.Equals(candidate.Platform, platform, StringComparison.Ordinal))
            {
                continue;
            }

            // A second match refuses at once rather than choosing one, even if the two rows agree.
            if (row is not null)
            {
                return Refuse(UpdateRefusal.PackageHashMismatch,
                    $"The signed index names more than one {platform} installer.");
            }
            row = candidate;
        }

        if (row is null)
        {
            return Refuse(UpdateRefusal.PackageHashMismatch,
                $"The signed index names no {platform} installer.");
        }

        var rowVersion = Parse(row.Version);
        // The row must give a file for which PackageFile with base "." returns a path, the index's
        // own version and a 64-digit hex hash; a row for an older version inside a newer index is
        // refused, not offered.
        if (ReleaseIndexPaths.PackageFile(".", row.File) is null
            || rowVersion is null
            || rowVersion != indexVersion
            || !IsSha256Hex(row.Sha256))
        {
            return Refuse(UpdateRefusal.PackageHashMismatch,
                $"The signed index's {platform} installer row is not one file of {indexVersion} with a SHA-256.");
        }

        // The version is written back in SemanticVersion's own form and the hash lowercased,
        // matching Sha256Hex output so the caller can compare with ordinal equality.
        setup = new ReleaseIndexSetup(
            File: row.File,
            Version: rowVersion.ToString(),
            Sha256: row.Sha256!.ToLowerInvariant());
        // DeltasAccepted is always false for an installer decision.
        return new ReleaseIndexDecision(Refusal: null, Detail: null, DeltasVouched: false);
    }

    /// <summary>
    /// Applies an accepted decision after re-checking it. A refused decision cannot reach
    /// <paramref name="apply"/>; this is the second place that is true, so no path built on top
    /// can drop it.
    /// </summary>
    public static void ApplyOrThrow(ReleaseIndexDecision decision, Action apply)
    {
        ArgumentNullException.ThrowIfNull(apply);

        // Any refusal value throws with its reason and detail, so apply never runs for a refused
        // decision, whatever built it.
        if (decision.Refusal is { } refusal)
        {
            throw new UpdateRefusedException(refusal, decision.Detail);
        }

        apply();
    }

    /// <summary>SHA-256 of the package bytes, as lowercase hex: the form the index names them in.</summary>
    public static string Sha256Hex(ReadOnlySpan<byte> package) =>
        Convert.ToHexStringLower(SHA256.HashData(package));

    /// <summary>
    /// True when the index names a row for this exact file with exactly this version, platform
    /// and hash. The hash is the anchor: the feed's SHA read from its own listing must be the one
    /// the signed index promised for these bytes, whatever a server serves alongside it.
    /// </summary>
    private static bool Vouches(List<ReleaseIndexPackageDocument> packages, string platform, ReleaseIndexAsset asset)
    {
        // An asset with no file name, no readable version or a malformed hash is never vouched
        // for, whatever rows exist.
        if (string.IsNullOrEmpty(asset.FileName)
            || Parse(asset.Version) is null
            || !IsSha256Hex(asset.Sha256))
        {
            return false;
        }

        // The index spells row types "delta" and "full"; any asset type other than Delta is looked
        // up as a full row.
        var type = asset.Type == ReleaseIndexAssetType.Delta ? "delta" : "full";
        foreach (var row in packages)
        {
            // File, platform and type compare case-sensitively, so a row with a differently cased
            // file name or platform is skipped.
            if (!string.Equals(row.File, asset.FileName, StringComparison.Ordinal)
                || !string.Equals(row.Platform, platform, StringComparison.Ordinal)
                || !string.Equals(row.Type, type, StringComparison.Ordinal))
            {
                continue;
            }

            // Versions compare after parsing, so texts that parse to the same SemanticVersion
            // match; an unparsable row version gives null, which never equals the asset's parsed
            // version.
            if (Parse(row.Version) != Parse(asset.Version)) continue;
            if (!IsSha256Hex(row.Sha256)) continue;
            // Letter case is ignored here because both sides were checked to be 64 hex digits.
            if (!row.Sha256!.Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase)) continue;

            // The first row matching every field is enough; a duplicate matching row does not
            // refuse here, unlike installer rows in DecideSetup.
            return true;
        }

        return false;
    }

    private static ReleaseIndexDecision? ReadSigned(
        ReadOnlySpan<byte> indexUtf8,
        ReadOnlySpan<byte> signature,
        IReadOnlyList<byte[]> trustedPublicKeys,
        IEd25519SignatureAlgorithm algorithm,
        out List<ReleaseIndexPackageDocument>? packages,
        out SemanticVersion? indexVersion)
    {
        ArgumentNullException.ThrowIfNull(trustedPublicKeys);
        ArgumentNullException.ThrowIfNull(algorithm);

        // Packages starts as an empty list rather than null, so both out parameters are set on
        // every refusal path.
        packages = new List<ReleaseIndexPackageDocument>();
        indexVersion = null;

        // Bounded before anything else reads it, and judged as the bytes the signature was made
        // over: re-serializing the parsed tree would change them under the signature.
        if (indexUtf8.Length == 0 || indexUtf8.Length > MaxIndexBytes)
        {
            // A zero-length body and one of 262,145 bytes are both refused before any key is
            // tried.
            return Refuse(UpdateRefusal.IndexUnreadable, $"The index was {indexUtf8.Length} bytes; it must be 1 to {MaxIndexBytes}.");
        }

        // With no keys the loop below could never verify; refusing here reports the cause as
        // unreadable rather than as a bad signature.
        if (trustedPublicKeys.Count == 0)
        {
            return Refuse(UpdateRefusal.IndexUnreadable, "No public key is built in to verify the index with.");
        }

        var verified = false;
        foreach (var key in trustedPublicKeys)
        {
            // Any one built-in key is enough, so a build can carry several keys and accept an
            // index signed by any of them.
            if (algorithm.Verify(indexUtf8, signature, key))
            {
                verified = true;
                break;
            }
        }

        if (!verified)
        {
            return Refuse(UpdateRefusal.SignatureInvalid,
                "The index signature did not verify against any built-in public key.");
        }

        // Only after the signature: what is not signed is not believed, here or below it.
        ReleaseIndexDocument? document;
        try
        {
            // Deserialization reads the same span that was verified, through the source-generated
            // context, so the parsed document is exactly what was signed.
            document = JsonSerializer.Deserialize(indexUtf8, ReleaseIndexJsonContext.Default.ReleaseIndexDocument);
        }
        catch (JsonException)
        {
            // Only a JsonException becomes a refusal here; the signature has already passed, so
            // this is a signed but malformed index.
            return Refuse(UpdateRefusal.IndexUnreadable, "The signed index is not JSON in the release-index shape.");
        }

        var rows = document?.Packages;
        // A JSON null document, missing or empty packages, or an unreadable version all refuse the
        // same way, and packages stays the empty list on this path.
        if (rows is not { Count: > 0 } || Parse(document!.Version) is not { } version)
        {
            return Refuse(UpdateRefusal.IndexUnreadable, "The signed index has no version or no packages.");
        }

        packages = rows;
        indexVersion = version;
        return null;
    }

    /// <summary>
    /// Every refusal has DeltasAccepted false, so a refused decision never carries accepted deltas.
    /// </summary>
    private static ReleaseIndexDecision Refuse(UpdateRefusal reason, string? detail = null) =>
        new(Refusal: reason, Detail: detail, DeltasVouched: false);

    private static SemanticVersion? Parse(string? text) =>
        SemanticVersion.TryParse(text, out var version) ? version : null;

    private static bool IsSha256Hex(string? hex)
    {
        // Exactly 64 characters, the hex form of a 32-byte digest; a null string fails this
        // pattern.
        if (hex is not { Length: 64 }) return false;
        foreach (var c in hex)
        {
            // Either letter case is accepted, matching the case-insensitive comparison in Vouches.
            var c_isHex = c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
            if (!c_isHex) return false;
        }

        return true;
    }
}
