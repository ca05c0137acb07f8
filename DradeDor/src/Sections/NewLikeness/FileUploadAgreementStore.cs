/*
 * Keeps each likeness's agreement record in one JSON file whose root holds a format version and an
 * agreements object keyed by likeness id. Every public call takes the instance lock and reads the
 * file afresh through Load, which sorts the result into kept, unread or unparseable. Reads go
 * through TryLoad. Record, Forget and Retire hand a change to Change, which writes the whole
 * document back only when the change reports that it altered something. An unparseable file met by
 * Record or Forget is moved aside by SetAside and checked against the text that was read; PutBack
 * returns it if the rewrite then fails. Set-aside files are listed and deleted only under names
 * that IsSetAsideName accepts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DradeDor.Sections.CloudRegion;
using DradeDor.Serialization;
using DradeDor.Wizard.FolderBrowsing;
using Calletec.Infrastructure.Journal;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// Remembers, on this device only, which cloud account agreed to
/// uploading which likeness's file.
///
/// <para>
/// One small file in the <c>likenesses</c> folder of the app's data,
/// holding each likeness's recorded acceptance under a format version.
/// </para>
///
/// <para><b>Reading it</b></para>
/// <para>
/// An empty or absent store is the same as no record at all, and an
/// unreadable one is not, kept apart by <see cref="TryFind"/>.
/// <see cref="Find"/> carries the same two states and cannot tell them
/// apart.
/// </para>
///
/// <para><b>Writing it</b></para>
/// <para>
/// Writes are atomic, and always from the current contents, so another
/// process sharing the file does not lose its records. When the file
/// cannot be rewritten, a file set aside for the write is put back, and
/// the method reports the refusal.
/// </para>
///
/// <para>
/// A file whose version is above this build's is not changed at all.
/// </para>
///
/// <para><b>Set aside, not deleted</b></para>
/// <para>
/// An unparseable store is moved next to the live one under a
/// timestamped name rather than deleted, and is only removed through
/// <see cref="DeleteSetAside"/>.
/// </para>
/// </summary>
public sealed class FileUploadAgreementStore : IUploadAgreementStore
{
    /// <summary>The only version this build reads and writes.</summary>
    public const int FormatVersion = 1;

    /// <summary>The prefix a set-aside agreements file is renamed to.</summary>
    public const string SetAsidePrefix = "agreements.unreadable-";

    /// <summary>
    /// These are the two root members of the versioned shape; a file lacking VersionMember is read
    /// as the unversioned form, whose root is itself the agreements object.
    /// </summary>
    private const string VersionMember = "formatVersion";
    private const string AgreementsMember = "agreements";

    /// <summary>
    /// The member a retired record carries, holding when it was retired.
    /// </summary>
    private const string RetiredMember = "retiredAtUtc";

    /// <summary>
    /// Set-aside names carry the UTC moment in this pattern, which has no hyphen, so SetAsideAt can
    /// take the first hyphen after the prefix as the start of a counter.
    /// </summary>
    private const string SetAsideTimeFormat = "yyyyMMdd'T'HHmmssfff'Z'";
    private const string SetAsideExtension = ".json";

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    private readonly string _path;
    private readonly TimeProvider _clock;
    /// <summary>
    /// This lock serialises only the callers of this one instance; other writers of the file are
    /// met by reading it afresh on every call, not by any lock.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// The store lives at likenesses/agreements.json under paths.Root; the clock is used only to
    /// name set-aside files, so a test can fix the name it expects.
    /// </summary>
    public FileUploadAgreementStore(IAppDataPaths paths, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _path = Path.Combine(paths.Root, "likenesses", "agreements.json");
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// A test's seam: runs between choosing the set-aside name and moving
    /// the file there. Always null outside tests.
    /// </summary>
    internal Action<string>? TestBeforeMove { get; set; }

    /// <inheritdoc/>
    public CloudAgreementAcceptance? Find(string likenessId) =>
        TryFind(likenessId, out var acceptance) ? acceptance : null;

    /// <summary>
    /// Reads the recorded agreement, telling an empty or absent store
    /// apart from one that could not be read or will not parse.
    /// </summary>
    /// <remarks>
    /// Returns false only when the store could not be read; a store that
    /// was read but holds no live agreement for the likeness returns true
    /// with a null acceptance.
    /// </remarks>
    public bool TryFind(string likenessId, out CloudAgreementAcceptance? acceptance)
    {
        acceptance = null;
        // A blank id has no record and needs no read, so it reports a readable store with nothing
        // found.
        if (string.IsNullOrWhiteSpace(likenessId))
        {
            return true;
        }

        lock (_gate)
        {
            // Unread and unparseable files both end here alike; only Change tells them apart.
            if (!TryLoad(out var kept))
            {
                return false;
            }

            // The JsonObject indexer gives null for an absent id, so an absent, retired or
            // incomplete entry all give true with a null acceptance; Acceptance drops an entry
            // missing its wording version or account.
            acceptance = kept.Agreements[likenessId] is JsonObject entry && RetiredAt(entry) is null
                ? Acceptance(entry)
                : null;
            return true;
        }
    }

    public bool Record(string likenessId, CloudAgreementAcceptance acceptance)
    {
        ArgumentNullException.ThrowIfNull(acceptance);
        // Unlike Forget and Retire, a blank id refuses a Record rather than counting as done.
        if (string.IsNullOrWhiteSpace(likenessId))
        {
            return false;
        }

        // Passing true lets Change set aside an unparseable file, so agreeing afresh starts from
        // an empty store instead of being refused.
        return Change(true, kept =>
        {
            var written = Entry(acceptance);
            // Members of the earlier record that this build does not
            // write are carried over, all but the retirement: agreeing
            // again brings a retired record back.
            if (kept.Agreements[likenessId] is JsonObject recorded)
            {
                // ToList copies the members first because the loop removes them from recorded as
                // it goes.
                foreach (var member in recorded.ToList())
                {
                    if (!written.ContainsKey(member.Key) && !string.Equals(member.Key, RetiredMember, StringComparison.Ordinal))
                    {
                        // In System.Text.Json a node belongs to one parent only, so each carried
                        // member is detached from the old record before joining the new one;
                        // adding it while still attached would throw.
                        recorded.Remove(member.Key);
                        written[member.Key] = member.Value;
                    }
                }
            }

            // The new object replaces the old one whole, so any retiredAtUtc member goes with it.
            kept.Agreements[likenessId] = written;
            return true;
        });
    }

    public bool Forget(string likenessId)
    {
        if (string.IsNullOrWhiteSpace(likenessId))
        {
            return true;
        }

        // When Remove returns false nothing changed, and Change reports that as success without
        // writing; an absent id therefore also returns true.
        return Change(true, kept => kept.Agreements.Remove(likenessId));
    }

    public bool Retire(string likenessId, DateTimeOffset at)
    {
        if (string.IsNullOrWhiteSpace(likenessId))
        {
            return true;
        }

        // An unparseable file is not set aside for a retirement.
        return Change(false, kept =>
        {
            // An absent entry, or one already retired, leaves the file unwritten and returns true,
            // so the first retirement time is the one kept.
            if (kept.Agreements[likenessId] is not JsonObject entry || RetiredAt(entry) is not null)
            {
                return false;
            }

            // The time is stored in UTC, and RetiredAt reads it back as a DateTimeOffset.
            entry[RetiredMember] = JsonValue.Create(at.ToUniversalTime());
            return true;
        });
    }

    public IReadOnlyDictionary<string, DateTimeOffset> Retired()
    {
        lock (_gate)
        {
            var retired = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
            // An unreadable store gives an empty dictionary, which callers cannot tell apart from
            // a store with nothing retired.
            if (!TryLoad(out var kept))
            {
                return retired;
            }

            foreach (var (likenessId, node) in kept.Agreements)
            {
                if (node is JsonObject entry && RetiredAt(entry) is { } at)
                {
                    retired[likenessId] = at;
                }
            }

            return retired;
        }
    }

    public IReadOnlyList<SetAsideAgreementRecord> SetAsideRecords()
    {
        try
        {
            // Only names of this store's own kind are listed, in order,
            // each with the time its name carries.
            return [.. Directory.EnumerateFiles(Folder, $"{SetAsidePrefix}*{SetAsideExtension}", SetAsideListing)
                .Select(Path.GetFileName)
                .OfType<string>()
                .Where(IsSetAsideName)
                .Order(StringComparer.Ordinal)
                .Select(name => new SetAsideAgreementRecord(name, SetAsideAt(name)))];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // An access or I/O failure lists nothing, including a failure on an inaccessible
            // entry, which SetAsideListing lets throw.
            return [];
        }
    }

    public bool DeleteSetAside(string name)
    {
        // Only this store's own kind ever leaves the folder through
        // this, and never an arbitrary path, whatever is asked.
        if (!IsSetAsideName(name))
        {
            return false;
        }

        var file = Path.Combine(Folder, name);
        lock (_gate)
        {
            try
            {
                File.Delete(file);
                // File.Delete does not fail on an absent file, so a name that is already gone
                // returns true; the check confirms the file is not there afterwards.
                return !File.Exists(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    private string Folder => Path.GetDirectoryName(_path)!;

    // Set-aside names are compared the way the platform compares file
    // names.
    private static StringComparison NameCase =>
        BackendPhotographReader.PlatformFoldsCase
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    /// <summary>
    /// Clearing AttributesToSkip lists hidden and system files too, and an inaccessible entry
    /// throws rather than being skipped.
    /// </summary>
    private static EnumerationOptions SetAsideListing => new()
    {
        MatchCasing = BackendPhotographReader.PlatformFoldsCase
            ? MatchCasing.CaseInsensitive
            : MatchCasing.CaseSensitive,
        AttributesToSkip = FileAttributes.None,
        IgnoreInaccessible = false,
    };

    /// <summary>
    /// Only a bare file name passes: GetFileName equalling the whole name rules out any directory
    /// part, and together with the character checks no accepted name can point outside Folder.
    /// </summary>
    private static bool IsSetAsideName(string name) =>
        !string.IsNullOrEmpty(name)
        && string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal)
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && !name.Contains(':', StringComparison.Ordinal)
        && name.StartsWith(SetAsidePrefix, NameCase)
        && name.EndsWith(SetAsideExtension, NameCase);

    /// <summary>
    /// The time a file was set aside at, read from its own name rather
    /// than the file's time, past an optional numeric counter. A name with
    /// nothing recognisable in that place has no time.
    /// </summary>
    private static DateTimeOffset? SetAsideAt(string name)
    {
        // The prefix ends in a hyphen and the extension starts with a dot, so in a name
        // IsSetAsideName accepted they cannot overlap, and this slice is always in range.
        var stamp = name[SetAsidePrefix.Length..^SetAsideExtension.Length];
        // For a stamp followed by -3, the counter is 3 and only the part before it is parsed; a
        // trailing hyphen, or a counter that is not all digits, gives no time.
        var contention = stamp.IndexOf('-', StringComparison.Ordinal);
        if (contention >= 0)
        {
            var repetition = stamp[(contention + 1)..];
            if (repetition.Length == 0 || !repetition.All(char.IsAsciiDigit))
            {
                return null;
            }

            stamp = stamp[..contention];
        }

        // AssumeUniversal with AdjustToUniversal reads the stamp as UTC and keeps it so, matching
        // how SetAside wrote it.
        return DateTime.TryParseExact(
            stamp,
            SetAsideTimeFormat,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var at)
            ? new DateTimeOffset(at, TimeSpan.Zero)
            : null;
    }

    /// <summary>
    /// Changes the agreements this store holds and writes them back.
    /// </summary>
    /// <remarks>
    /// The file is read afresh under the lock. When
    /// <c>setAsideUnparseable</c> is set, an unparseable file is set aside
    /// and the change starts from an empty store; otherwise an unreadable
    /// or newer file refuses the change. When the rewrite fails, a file
    /// set aside for it is put back.
    /// </remarks>
    private bool Change(bool setAsideUnparseable, Func<Kept, bool> change)
    {
        lock (_gate)
        {
            // The read text is null unless the file had content, and Unparseable always comes with
            // it, which the read! below relies on.
            var kept = Load(out var loaded, out var read);
            string?KnownUnreadable = null;
            if (loaded == Loaded.Unparseable && setAsideUnparseable)
            {
                // Vanished is not a refusal: the change goes on from an empty store, with nothing
                // to put back later.
                if (SetAside(read!, out KnownUnreadable) == SetAsideOutcome.Refused)
                {
                    return false;
                }

                kept = Kept.Empty();
            }

            // A file that could not be read, or that a newer version
            // wrote, is never replaced.
            if (kept is null || kept.IsNewer)
            {
                return false;
            }

            // A change that alters nothing returns false, which counts as success with no write.
            if (!change(kept))
            {
                return true;
            }

            // Stamping the version here turns an unversioned file into the versioned shape on its
            // first write.
            kept.Root[VersionMember] = FormatVersion;
            if (AtomicTextFile.TryReplace(_path, kept.Root.ToJsonString(Indented)))
            {
                return true;
            }

            // When the rewrite fails after a set-aside, the unparseable file is moved back so it
            // is not left away from the store's path.
            if (KnownUnreadable is not null)
            {
                PutBack(KnownUnreadable);
            }

            return false;
        }
    }

    /// <summary>
    /// Reads the store, or says that it was not possible.
    /// </summary>
    private bool TryLoad([NotNullWhen(true)] out Kept? kept) =>
        (kept = Load(out _, out _)) is not null;

    /// <summary>
    /// Kept covers a missing or blank file too; Unread covers any read failure and a file marked
    /// newer than this build; Unparseable is a file that was read but not understood.
    /// </summary>
    private enum Loaded
    {
        Kept,
        Unread,
        Unparseable,
    }

    private enum SetAsideOutcome
    {
        /// <summary>The file was set aside, under the time it was set aside at.</summary>
        Moved,

        /// <summary>The file was no longer there when the move was made.</summary>
        Vanished,

        /// <summary>The file was not set aside.</summary>
        Refused,
    }

    /// <summary>
    /// Moves an unparseable store aside, under the time it was set aside
    /// at, and reports what it found.
    /// </summary>
    /// <remarks>
    /// Up to a hundred names are tried, the first without a counter and
    /// the rest with one. What was moved must be exactly what was read;
    /// when it is not, it is put back and the set-aside is refused.
    /// <paramref name="aside"/> is where the file went when it was moved.
    /// </remarks>
    private SetAsideOutcome SetAside(string read, out string? aside)
    {
        aside = null;
        var folder = Folder;
        // Every candidate name in one call shares this moment, so only the counter differs between
        // tries.
        var at = _clock.GetUtcNow().UtcDateTime.ToString(SetAsideTimeFormat, CultureInfo.InvariantCulture);
        for (var n = 0; n < 100; n++)
        {
            // The first try has no counter; the rest use -1 up to -99.
            var repetition = n == 0 ? string.Empty : $"-{n.ToString(CultureInfo.InvariantCulture)}";
            var name = Path.Combine(folder, $"{SetAsidePrefix}{at}{repetition}{SetAsideExtension}");
            // A taken name is skipped before the move is tried; overwrite false also refuses a
            // name taken in between, which the catch handles.
            if (File.Exists(name))
            {
                continue;
            }

            try
            {
                TestBeforeMove?.Invoke(name);
                File.Move(_path, name, overwrite: false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The store is gone, the name was taken meanwhile, or the
                // move was refused.
                if (!File.Exists(_path))
                {
                    return SetAsideOutcome.Vanished;
                }

                if (File.Exists(name))
                {
                    continue;
                }

                return SetAsideOutcome.Refused;
            }

            // Another process may have replaced the file between the
            // reading and the move; only the bytes that were read are
            // kept aside.
            var carried = AtomicTextFile.TryRead(name);
            // Only an exact match with the text Load parsed counts as set aside; anything else is
            // moved back and refused, so a file another process wrote is never kept aside in its
            // place.
            if (carried.Outcome == RecordReadOutcome.Read && string.Equals(carried.Text, read, StringComparison.Ordinal))
            {
                aside = name;
                return SetAsideOutcome.Moved;
            }

            PutBack(name);
            return SetAsideOutcome.Refused;
        }

        // When all hundred names are taken, the set-aside is refused.
        return SetAsideOutcome.Refused;
    }

    /// <summary>
    /// Moves a file that <see cref="SetAside"/> had moved back to the
    /// store's path, never over a file that is there now.
    /// </summary>
    private void PutBack(string aside)
    {
        try
        {
            // With overwrite false, a file now at the store's path stays put and the set-aside
            // copy remains where it is; the failure is not reported.
            File.Move(aside, _path, overwrite: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private Kept? Load(out Loaded loaded, out string? text)
    {
        text = null;
        var read = AtomicTextFile.TryRead(_path);
        // A missing file, like a blank one below, reads as an empty store with the text left null.
        if (read.Outcome == RecordReadOutcome.Absent)
        {
            loaded = Loaded.Kept;
            return Kept.Empty();
        }

        // A file with nothing in it is no record at all.
        if (read.Outcome == RecordReadOutcome.Read && string.IsNullOrWhiteSpace(read.Text))
        {
            loaded = Loaded.Kept;
            return Kept.Empty();
        }

        if (read.Outcome != RecordReadOutcome.Read)
        {
            loaded = Loaded.Unread;
            return null;
        }

        text = read.Text;
        loaded = Parse(text, out var kept);
        return kept;
    }

    private static Loaded Parse(string text, out Kept? kept)
    {
        kept = null;
        try
        {
            // JSON that parses to anything but an object, such as an array, is unparseable;
            // malformed text makes JsonNode.Parse throw, which is caught below.
            if (JsonNode.Parse(text) is not JsonObject root)
            {
                return Loaded.Unparseable;
            }

            if (!root.ContainsKey(VersionMember))
            {
                // The first cut of this file, before the format was
                // versioned, whose whole contents were the agreements
                // themselves. The next write puts them into the
                // versioned format.
                kept = new Kept(new JsonObject { [AgreementsMember] = root }, root);
            }
            else if (root[VersionMember] is JsonValue version
                && version.TryGetValue<int>(out var formatVersion)
                && root[AgreementsMember] is JsonObject agreements)
            {
                // A version above FormatVersion is still read but flagged, so Change refuses to
                // write it; a version that is not an int, or agreements that are not an object,
                // goes to NotParsed.
                kept = new Kept(root, agreements, formatVersion > FormatVersion);
            }
            else
            {
                return NotParsed(text, out kept);
            }

            // For the unversioned form this walks the old root itself.
            foreach (var (_, entry) in kept.Agreements)
            {
                if (entry is not JsonObject fields)
                {
                    return NotParsed(text, out kept);
                }

                // Every recorded acceptance is read in full, so a record
                // that cannot be read fails the whole file.
                Acceptance(fields);
            }

            return Loaded.Kept;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or ArgumentException)
        {
            // A record that fails to deserialise throws one of these, which fails the whole file.
            return NotParsed(text, out kept);
        }
    }

    /// <summary>
    /// The unparseable disposition, but for a version marker this build
    /// reads as a number above its own, which is reported as unread so
    /// the file is never set aside or replaced.
    /// </summary>
    private static Loaded NotParsed(string text, out Kept? kept)
    {
        kept = null;
        // For example, a formatVersion of "2" as a string, or of 1.5, fails the int read but is
        // still above this build, so the file reports as unread and is left alone.
        return WrittenByANewerCalletec(text) ? Loaded.Unread : Loaded.Unparseable;
    }

    private static bool WrittenByANewerCalletec(string text)
    {
        try
        {
            // Malformed JSON throws here and gives false, leaving the file unparseable.
            using var document = JsonDocument.Parse(text);
            if (document.RootElement is not { ValueKind: JsonValueKind.Object } root
                || !root.TryGetProperty(VersionMember, out var version))
            {
                return false;
            }

            return version.ValueKind switch
            {
                JsonValueKind.String => AboveThisVersion(version.GetString() ?? string.Empty),
                JsonValueKind.Number => AboveThisVersion(version.GetRawText()),
                _ => false,
            };
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Whether a version number is above this build's.</summary>
    /// <remarks>
    /// A number that does not fit a <see cref="decimal"/> is read as a
    /// <see cref="double"/> instead.
    /// </remarks>
    private static bool AboveThisVersion(string number)
    {
        // A number too large for a decimal, such as 1e30, fails here and is compared as a double;
        // either way the comparison is against one.
        if (!decimal.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var written))
        {
            return double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var writtenDouble)
                && writtenDouble > 1d;
        }

        return written > decimal.One;
    }

    /// <summary>
    /// The acceptance as the JSON object this build writes for it.
    /// </summary>
    private static JsonObject Entry(CloudAgreementAcceptance acceptance) =>
        JsonSerializer.SerializeToNode(acceptance, AppJsonContext.Default.CloudAgreementAcceptance) as JsonObject
        ?? throw new InvalidOperationException("An acceptance did not serialise to an object.");

    /// <summary>
    /// One recorded agreement, or null when it lacks its wording version
    /// or its account.
    /// </summary>
    private static CloudAgreementAcceptance? Acceptance(JsonObject entry)
    {
        // A badly typed member makes this throw, which Parse relies on to reject the file.
        var acceptance = JsonSerializer.Deserialize(entry, AppJsonContext.Default.CloudAgreementAcceptance);
        return acceptance is { WordingVersion: not null, AccountId: not null } ? acceptance : null;
    }

    /// <summary>
    /// When a record was retired, or null when it was not.
    /// </summary>
    private static DateTimeOffset? RetiredAt(JsonObject entry) =>
        entry[RetiredMember] is JsonValue value && value.TryGetValue<DateTimeOffset>(out var at)
            ? at
            : null;

    /// <summary>
    /// Root is the document written back, and Agreements is the object inside it that changes edit;
    /// for the unversioned form, Root is a new wrapper around the old root.
    /// </summary>
    private sealed record Kept(JsonObject Root, JsonObject Agreements, bool IsNewer = false)
    {
        /// <summary>An empty store.</summary>
        public static Kept Empty()
        {
            var agreements = new JsonObject();
            return new Kept(new JsonObject { [AgreementsMember] = agreements }, agreements);
        }
    }
}
