/*
 * Records a standing network volume that holds model files and likenesses between rentals, and
 * works out what goes on it. The StandingStore record accepts only a standing, unmounted,
 * non-session store, sizes itself with GigabytesFor and adds likenesses without duplicates.
 * StandingStoreModel collects a profile's model files from its registry: FilesFor for one use,
 * AllFilesFor for both, and Bytes for their total, which feeds GigabytesFor. WriteInto and
 * WriteMoveInto turn file and likeness lists into space-separated lines in a copied parameter
 * dictionary. TryRead and TryReadLikenesses parse those lines back, and any bad line gives an
 * empty list.
 */
using System.Globalization;
using Calletec.Core.Training;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// One network volume that is kept while nothing is rented, so that the model weights on it
/// are not downloaded again for every run.
/// </summary>
/// <param name="Store">
/// Where the volume is. Must name a standing store that is neither mounted nor a session's.
/// </param>
/// <param name="Gigabytes">The size of the volume.</param>
/// <param name="MadeUtc">When the volume was made.</param>
/// <param name="Likenesses">Every likeness kept on the volume. Empty before anything has been kept.</param>
/// <param name="Leaving">
/// The store being left while a move is underway. Null when nothing is being moved.
/// </param>
public sealed record StandingStore(
    RentedRunStore Store,
    int Gigabytes,
    DateTimeOffset MadeUtc,
    IReadOnlyList<StandingStoreLikeness> Likenesses,
    RentedRunStore? Leaving = null)
{
    /// <summary>
    /// The room added on top of the model files' total when a volume is sized.
    /// </summary>
    public const int LikenessRoomGigabytes = 10;
    /// <summary>
    /// Decimal gigabytes (10^9 bytes), not 2^30, so sizes match the byte totals divided by a round
    /// billion.
    /// </summary>
    private const long BytesPerGb = 1_000_000_000;

    /// <summary>
    /// The field initializer runs during construction with the positional argument, so a record
    /// built with a non-standing, mounted or session store throws before it exists.
    /// </summary>
    private readonly RentedRunStore _store = Required(Store);

    /// <summary>
    /// Where the volume is. Must name a standing store: the volume is reached over the S3 API,
    /// so it is neither a store a pod mounts nor one a session transfers through.
    /// </summary>
    public RentedRunStore Store
    {
        get => _store;
        // A with-expression that replaces Store goes through this accessor, so the same checks run
        // again.
        init => _store = Required(value);
    }

    /// <summary>
    /// Null is rejected here at construction and again in the init accessor, which means a
    /// with-expression cannot clear the list either.
    /// </summary>
    private readonly IReadOnlyList<StandingStoreLikeness> _likenesses =
        Likenesses ?? throw new ArgumentNullException(nameof(Likenesses));

    /// <summary>
    /// Every likeness kept on the volume, each under its own sha256, so one that is already
    /// there is not recorded again. Empty before anything has been kept.
    /// </summary>
    public IReadOnlyList<StandingStoreLikeness> Likenesses
    {
        get => _likenesses;
        init => _likenesses = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// What the volume costs a month, at seven cents per gigabyte.
    /// </summary>
    public decimal MonthlyCostUsd => Gigabytes * 0.07m;

    /// <summary>True while the store is some place other than where new uploads now go.</summary>
    public bool IsMoving => Leaving is not null;

    /// <summary>
    /// How long the volume has been kept. Zero when the clock has not reached it.
    /// </summary>
    public TimeSpan Age(DateTimeOffset now) => now > MadeUtc ? now - MadeUtc : TimeSpan.Zero;

    /// <summary>
    /// How big a volume is to hold a profile's files: just enough for them, plus a fixed
    /// allowance, kept between 10 and 4096 gigabytes.
    /// </summary>
    public static int GigabytesFor(long modelBytes)
    {
        // Rounds up to whole gigabytes before adding the allowance. For example, 25,300,000,000
        // bytes gives 26 + 10 = 36. Zero bytes gives 10, and anything past 4086 GB of files is
        // capped at 4096.
        ArgumentOutOfRangeException.ThrowIfNegative(modelBytes);
        var wantedGigabytes = (modelBytes + BytesPerGb - 1) / BytesPerGb + LikenessRoomGigabytes;
        // The clamp is done on the long before the cast, so the int conversion never sees a value
        // above 4096.
        return (int)Math.Clamp(wantedGigabytes, 10, 4096);
    }

    /// <summary>
    /// The same store with one more likeness recorded on it, or unchanged when it is already
    /// there.
    /// </summary>
    public StandingStore WithLikeness(string sha256, long length)
    {
        // Building the likeness first validates and lowercases the digest and checks the length,
        // so bad input throws even when the digest is already recorded.
        var likeness = new StandingStoreLikeness(sha256, length);
        // Ordinal comparison is enough because both digests are already lowercase. A repeat
        // returns the same instance, even if its length differs from the one recorded.
        return Likenesses.Any(known => string.Equals(known.Sha256, likeness.Sha256, StringComparison.Ordinal))
            ? this
            : this with { Likenesses = [.. Likenesses, likeness] };
    }

    public string Describe() => Store.Describe(Gigabytes);

    private static RentedRunStore Required(RentedRunStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Checked before Mounted and Session, so a non-standing store is reported as such whatever
        // its other flags are.
        if (!store.Standing)
        {
            throw new ArgumentException(
                "The standing store is flagged as such; a run's or a session's store cannot be recorded as it.",
                nameof(store));
        }

        if (store.Mounted || store.Session)
        {
            throw new ArgumentException(
                "The standing store is never mounted and never a session's: the card reaches it over the S3 API, so nothing is detached from an endpoint before the one delete there is.",
                nameof(store));
        }

        return store;
    }
}

/// <summary>
/// One likeness the standing store holds, named by its sha256.
/// </summary>
public sealed record StandingStoreLikeness
{
    private readonly string _sha256;
    private readonly long _length;

    /// <summary>
    /// Parameter names match the property names so that Deconstruct and positional-looking use read
    /// the same as a positional record.
    /// </summary>
    public StandingStoreLikeness(string Sha256, long Length)
    {
        _sha256 = Required(Sha256);
        // Zero is rejected too. TryReadLikenesses makes the same check before constructing, so a
        // zero-length line empties its result.
        if (Length <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(Length),
                Length,
                "A likeness has a length.");
        }

        _length = Length;
    }

    /// <summary>The likeness's lowercase sha256.</summary>
    public string Sha256
    {
        get => _sha256;
    }

    /// <summary>How many bytes it is.</summary>
    public long Length
    {
        get => _length;
    }

    /// <summary>
    /// Where it sits under <see cref="StandingStoreModel.LikenessFolder"/>, named by its sha256.
    /// </summary>
    public string StoreKey
    {
        // Uses the same prefix as StandingStoreModel.LikenessFolder, and the Sha256 after it is
        // always lowercase.
        get => "calletec/render/likeness/" + Sha256;
    }

    public void Deconstruct(out string Sha256, out long Length)
    {
        Sha256 = this.Sha256;
        Length = this.Length;
    }

    private static string Required(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // Surrounding whitespace and upper-case hex are accepted and normalised. Only the 64
        // lowercase hex characters remain.
        var digest = value.Trim().ToLowerInvariant();
        if (digest.Length != 64 || !digest.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f')))
        {
            throw new ArgumentException(
                "A likeness is indexed by its sha256, 64 hex characters.",
                nameof(value));
        }

        return digest;
    }
}

/// <summary>
/// One model file the standing store holds: its sha256, its length and the file name it has
/// when a step writes it.
/// </summary>
public sealed record StandingStoreModelFile
{
    private readonly long _length;
    private readonly string _sha256;
    private readonly string _fileName;

    public StandingStoreModelFile(string Sha256, long Length, string FileName)
    {
        // The length is taken as given here. Only the readers and the registry path reject lengths
        // that are not positive before they construct a file.
        _length = Length;
        _sha256 = RequiredDigest(Sha256);
        _fileName = RequiredName(FileName);
    }

    /// <summary>How many bytes the file is.</summary>
    public long Length
    {
        get => _length;
        init => _length = value;
    }

    /// <summary>The file's lowercase sha256, which is how it is named on the store.</summary>
    public string Sha256
    {
        get => _sha256;
    }

    /// <summary>The plain file name it has when a step writes it, so that a reader can find it by name.</summary>
    public string FileName
    {
        get => _fileName;
    }

    /// <summary>Where it sits on the store: named by the sha256, not the name, so it is never missing by being renamed.</summary>
    public string StoreKey
    {
        get => StandingStoreModel.KeyFor(Sha256);
    }

    public void Deconstruct(out string Sha256, out long Length, out string FileName)
    {
        Sha256 = this.Sha256;
        Length = this.Length;
        FileName = this.FileName;
    }

    private static string RequiredDigest(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // Same normalisation as for likenesses, so a digest from the registry in upper case still
        // yields a lowercase store key.
        var digest = value.Trim().ToLowerInvariant();
        if (digest.Length != 64 || !digest.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f')))
        {
            throw new ArgumentException(
                "A model file is named by its sha256, 64 hex characters.", nameof(value));
        }

        return digest;
    }

    private static string RequiredName(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var name = value.Trim();
        // On Unix GetInvalidFileNameChars lists only the null character and '/', so '/' is checked
        // explicitly. Spaces are refused so the name can never split the space-separated lines
        // WriteInto writes.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains(' ') || name.Contains('/')
            || name is "." or "..")
        {
            throw new ArgumentException(
                "A model file's name is a plain file name.", nameof(value));
        }

        return name;
    }
}

/// <summary>
/// The models a standing store holds: what a profile's model registry says they are, and how
/// they are handed to a run.
/// </summary>
public static class StandingStoreModel
{
    /// <summary>
    /// Where models live under the standing store: one object per file, named by its digest.
    /// </summary>
    public const string StoreFolder = "calletec/models";

    /// <summary>
    /// Where likenesses live under the standing store: one object per likeness, named by its
    /// <c>sha256</c> under this folder.
    /// </summary>
    public const string LikenessFolder = "calletec/render/likeness";

    /// <summary>
    /// The parameter the model set is carried in, as <c>sha256 length FileName</c> lines.
    /// </summary>
    public const string ParameterKey = "rented.storeModelFiles";

    /// <summary>
    /// The volume of the store being left while a move is underway.
    /// </summary>
    public const string LeavingVolumeKey = "rented.storeLeavingVolume";

    /// <summary>The datacentre the volume being left was made in.</summary>
    public const string LeavingDataCentreKey = "rented.storeLeavingDataCentre";

    /// <summary>
    /// The likenesses carried with a move, as <c>sha256 length</c> lines.
    /// </summary>
    public const string LikenessesKey = "rented.storeLikenesses";

    /// <summary>The name one model file sits under on the store: its sha256, so it is never missing by being renamed.</summary>
    public static string KeyFor(string sha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sha256);
        // Trims and lowercases on its own, so the key matches StandingStoreModelFile.StoreKey even
        // for an unnormalised digest.
        return StoreFolder + "/" + sha256.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The model files a profile needs for one use, from its model registry. Only files with a
    /// known sha256 and length are listed.
    /// </summary>
    /// <remarks>
    /// For <see cref="BaseModelUse.Training"/> these are the profile's required artifacts; for
    /// any other use, the required inference artifacts plus the VAE and the bf16 text encoder
    /// when the registry has them.
    /// </remarks>
    public static IReadOnlyList<StandingStoreModelFile> FilesFor(IBaseModelProfile profile, BaseModelUse use)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // The trainer branch filters by the profile's own artifact list. Every other use reads the
        // registry's artifacts directly.
        var registry = Models.ModelRegistry.For(profile);
        var files = new List<StandingStoreModelFile>();
        if (use == BaseModelUse.Training)
        {
            foreach (var artifact in profile.RequiredArtifacts)
            {
                // An artifact the profile requires but the registry lacks is skipped silently
                // rather than reported.
                if (artifact.Required && registry.TryGet(artifact.Role, out var descriptor))
                {
                    Add(files, descriptor);
                }
            }

            return files;
        }

        // Every use other than Trainer takes this same path, so Refinement and any other
        // non-trainer use get identical lists.
        foreach (var descriptor in registry.Artifacts)
        {
            if (descriptor.Required && string.Equals(descriptor.Component, "inference", StringComparison.Ordinal))
            {
                Add(files, descriptor);
            }
        }

        // These two are added whether or not the registry marks them required, and only when the
        // registry has them. Add drops either one if it is already listed.
        foreach (var extra in new[] { "vae", "text-encoder-bf16" })
        {
            if (registry.TryGet(extra, out var descriptor))
            {
                Add(files, descriptor);
            }
        }

        return files;
    }

    /// <summary>Every model file a standing store keeps for a profile, with duplicates left out.</summary>
    public static IReadOnlyList<StandingStoreModelFile> AllFilesFor(IBaseModelProfile profile)
    {
        // Trainer files come first and keep their order. Refinement files are appended only when
        // their digest is new, so one shared file is counted once in Bytes.
        var files = new List<StandingStoreModelFile>(FilesFor(profile, BaseModelUse.Training));
        foreach (var file in FilesFor(profile, BaseModelUse.Rendering))
        {
            if (files.Any(f => string.Equals(f.Sha256, file.Sha256, StringComparison.Ordinal)))
            {
                continue;
            }

            files.Add(file);
        }

        return files;
    }

    /// <summary>The bytes a set of model files takes, for the volume's size and the price it is sized at.</summary>
    public static long Bytes(IEnumerable<StandingStoreModelFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        long bytes = 0;
        foreach (var file in files)
        {
            // Summed in registry order. An empty list gives zero, which GigabytesFor turns into
            // the 10 GB minimum.
            bytes += file.Length;
        }

        return bytes;
    }

    /// <summary>A copy of the parameters a run hands its rental, with the model set added.</summary>
    public static IReadOnlyDictionary<string, string> WriteInto(
        IReadOnlyDictionary<string, string> parameters,
        IReadOnlyList<StandingStoreModelFile> files)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(files);

        // One line per file, as "digest length name", joined by newlines with no trailing newline.
        // An empty list writes an empty string, which TryRead reads back as no files.
        var value = new System.Text.StringBuilder();
        foreach (var file in files)
        {
            if (value.Length > 0)
            {
                value.Append('\n');
            }

            _ = value.Append(file.Sha256)
                .Append(' ')
                .Append(file.Length.ToString(CultureInfo.InvariantCulture))
                .Append(' ')
                .Append(file.FileName);
        }

        // The copy uses ordinal keys, and the indexer in the initializer replaces any ParameterKey
        // already present instead of throwing. The caller's dictionary is left as it was.
        return new Dictionary<string, string>(parameters, StringComparer.Ordinal)
        {
            [ParameterKey] = value.ToString(),
        };
    }

    /// <summary>
    /// A copy of the parameters with a move added: the volume and datacentre of the store being
    /// left, and the likenesses on it.
    /// </summary>
    public static IReadOnlyDictionary<string, string> WriteMoveInto(
        IReadOnlyDictionary<string, string> parameters,
        RentedRunStore leaving,
        IReadOnlyList<StandingStoreLikeness> likenesses)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(leaving);
        ArgumentNullException.ThrowIfNull(likenesses);

        var value = new System.Text.StringBuilder();
        foreach (var likeness in likenesses)
        {
            if (value.Length > 0)
            {
                value.Append('\n');
            }

            // Lines are "digest length" with no name. TryReadLikenesses requires exactly two
            // fields.
            _ = value.Append(likeness.Sha256)
                .Append(' ')
                .Append(likeness.Length.ToString(CultureInfo.InvariantCulture));
        }

        // Only the leaving store's volume and datacentre are carried, and existing entries under
        // these keys are overwritten.
        return new Dictionary<string, string>(parameters, StringComparer.Ordinal)
        {
            [LeavingVolumeKey] = leaving.VolumeId,
            [LeavingDataCentreKey] = leaving.DataCentre,
            [LikenessesKey] = value.ToString(),
        };
    }

    /// <summary>
    /// The likenesses from <see cref="LikenessesKey"/>, or an empty list when there are none or
    /// any line cannot be read.
    /// </summary>
    public static IReadOnlyList<StandingStoreLikeness> TryReadLikenesses(
        IReadOnlyDictionary<string, string>? parameters)
    {
        if (parameters is null
            || !parameters.TryGetValue(LikenessesKey, out var value)
            || string.IsNullOrWhiteSpace(value))
        {
            return [];
        }

        var likenesses = new List<StandingStoreLikeness>();
        // Blank lines and surrounding whitespace are ignored, so a trailing newline or CRLF
        // endings still parse.
        foreach (var raw in value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var fields = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // NumberStyles.None refuses signs and embedded spaces, so "-5" or "+5" fails here, and
            // a single bad line discards the whole list, not just that line.
            if (fields.Length != 2
                || !long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var length)
                || length <= 0)
            {
                return [];
            }

            try
            {
                // The constructor's digest check is the last filter. A malformed digest throws
                // ArgumentException, which becomes an empty result.
                likenesses.Add(new StandingStoreLikeness(fields[0], length));
            }
            catch (ArgumentException)
            {
                return [];
            }
        }

        return likenesses;
    }

    /// <summary>
    /// The model set from a run's parameters, or an empty list when there is none or any line
    /// cannot be read.
    /// </summary>
    public static IReadOnlyList<StandingStoreModelFile> TryRead(IReadOnlyDictionary<string, string>? parameters)
    {
        if (parameters is null
            || !parameters.TryGetValue(ParameterKey, out var value)
            || string.IsNullOrWhiteSpace(value))
        {
            return [];
        }

        var files = new List<StandingStoreModelFile>();
        foreach (var raw in value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The count of 3 keeps everything after the second space in the name field. Because
            // the name check refuses spaces, such a line still fails and empties the list.
            var fields = raw.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (fields.Length != 3
                || !long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var length)
                || length <= 0)
            {
                return [];
            }

            try
            {
                // A name with invalid characters or a digest that is not hex throws here, and the
                // catch turns it into an empty list, as in TryReadLikenesses.
                files.Add(new StandingStoreModelFile(fields[0], length, fields[2]));
            }
            catch (ArgumentException)
            {
                return [];
            }
        }

        return files;
    }

    private static void Add(List<StandingStoreModelFile> files, Models.ModelArtifactDescriptor artifact)
    {
        // Artifacts without a 64-character digest or a positive known length are left off quietly.
        // The file record's own checks still apply to the digest's characters and to the name.
        if (artifact.ExpectedSha256 is not { Length: 64, } digest
            || (long?)artifact.ExpectedLength is not { } length
            || length <= 0)
        {
            return;
        }

        // Case-insensitive because the descriptor's digest is not yet lowercased, while the listed
        // files' digests already are.
        if (files.Any(f => string.Equals(f.Sha256, digest, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        files.Add(new StandingStoreModelFile(digest, length, artifact.FileName));
    }
}
