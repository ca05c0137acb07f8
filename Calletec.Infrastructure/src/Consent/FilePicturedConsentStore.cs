/*
 * Keeps every pictured consent record in one JSON file under the app data root, and runs each
 * operation's read and write under a single lock. Reads go through Load, which sorts the file into
 * readable, unreadable or newer; TryFind and List turn away only the unreadable case. Every change
 * goes through Change, which refuses unreadable and newer files alike, applies a callback to the
 * loaded file, stamps the format version and rewrites the file through AtomicTextFile.TryReplace.
 * ChangeAndSay then tells listeners through PicturedConsentChange.Tell, but only when the callback
 * reported a change. ToRecord and Row map between stored rows and PicturedConsentRecord.
 */
namespace Calletec.Infrastructure.Consent;

using System.Text.Json;
using Calletec.Core.Consent;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Serialization;

/// <summary>
/// One small JSON file for every agreement, rewritten whole through a save-then-rename.
/// </summary>
public sealed class FilePicturedConsentStore : IPicturedConsentStore
{
    /// <summary>Recorded so a later build can tell what it is reading; a file of a newer format is not written over.</summary>
    public const int FormatVersion = 1;

    private readonly string _path;

    public event EventHandler? Changed;

    public FilePicturedConsentStore(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // Every record lives in this one file, in the root's likenesses folder.
        _path = Path.Combine(paths.Root, "likenesses", "pictured-consent.json");
    }

    public PicturedConsentRecord? Find(string likenessId)
    {
        // The readability answer is dropped, so an unreadable file yields null here just as a
        // missing record does; callers that must tell the two apart use TryFind.
        TryFind(likenessId, out var record);

        return record;
    }

    public bool TryFind(string likenessId, out PicturedConsentRecord? record)
    {
        record = null;
        // A blank id has no record and is answered without touching the file.
        if (string.IsNullOrWhiteSpace(likenessId))
        {
            return true;
        }

        lock (_gate)
        {
            var (readability, file) = Load();

            // An unreadable file may hold somebody's consent, so it is not reported as holding
            // no record at all.
            if (readability == Readability.Unreadable)
            {
                return false;
            }

            // Records skips rows with a blank id or wording version, so such a row is never found
            // here, even though IndexOf still finds it for a change.
            record = Records(file).FirstOrDefault(found =>
                string.Equals(found.LikenessId, likenessId, StringComparison.Ordinal));

            return true;
        }
    }

    public IReadOnlyList<PicturedConsentRecord> List()
    {
        lock (_gate)
        {
            var (readability, file) = Load();

            // An unreadable file is reported as no records rather than an error: the next write
            // refuses to overwrite what it cannot read, which is the line worth holding.
            return readability == Readability.Unreadable ? [] : Records(file);
        }
    }

    public void Save(PicturedConsentRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentException.ThrowIfNullOrWhiteSpace(record.LikenessId);

        ChangeAndSay(file =>
        {
            int index = IndexOf(file, record.LikenessId);
            if (index < 0)
            {
                file.Records.Add(Row(record, null));
            }
            else
            {
                // An existing row is replaced whole, but its Unknown values are carried over so
                // that fields a later build wrote survive the save; a new row has none.
                file.Records[index] = Row(record, file.Records[index].Unknown);
            }

            return true;
        });
    }

    public PicturedConsentRecord? Withdraw(string likenessId, DateTimeOffset at)
        => Stamp(
            likenessId,
            // A record already withdrawn is not stamped over, because the person's agreement ended once and the earlier moment is the true one.
            needed: row => !row.WithdrawnAtUtc.HasValue,
            stamp: row => { row.WithdrawnAtUtc = at; });

    /// <summary>
    /// As with Withdraw, the first retirement moment is kept, and a second call writes nothing.
    /// </summary>
    public PicturedConsentRecord? Retire(string likenessId, DateTimeOffset at)
        => Stamp(
            likenessId,
            needed: row => !row.RetiredAtUtc.HasValue,
            stamp: row => { row.RetiredAtUtc = at; });

    public bool Remove(string likenessId)
    {
        if (string.IsNullOrWhiteSpace(likenessId))
        {
            return false;
        }

        // Change runs the callback synchronously inside the lock, so removed holds the callback's
        // answer by the time it is returned.
        bool removed = false;
        ChangeAndSay(file =>
        {
            removed = file.Records.RemoveAll(row =>
                row is not null && string.Equals(row.LikenessId, likenessId, StringComparison.Ordinal)) > 0;

            return removed;
        });

        return removed;
    }

    public PicturedConsentRecord? Move(string fromLikenessId, string toLikenessId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toLikenessId);

        // When both names are the same, nothing is written and no listener is told; the standing
        // record is returned.
        if (string.Equals(fromLikenessId, toLikenessId, StringComparison.Ordinal))
        {
            return Find(fromLikenessId);
        }

        PicturedConsentRecord? moved = null;
        ChangeAndSay(file =>
        {
            // When nothing stands under the old name, the callback reports no change, moved stays
            // null and the file is left as it was.
            int from = IndexOf(file, fromLikenessId);
            if (from < 0)
            {
                return false;
            }

            int to = IndexOf(file, toLikenessId);
            if (to >= 0)
            {
                // Any record already under the new name is dropped first; removing it shifts later
                // rows down, so a from of 4 with a to of 2 becomes 3 before the row is read.
                file.Records.RemoveAt(to);
                if (from > to)
                {
                    from--;
                }
            }

            var row = file.Records[from];
            // The row is renamed in place, so its Unknown values and every stamp travel with it.
            row.LikenessId = toLikenessId;
            row.AwaitsStart = false;

            moved = ToRecord(row);

            return true;
        });

        return moved;
    }

    /// <summary>
    /// Stamps a row when it still needs the stamp, and returns the record as it then stands.
    /// </summary>
    private PicturedConsentRecord? Stamp(
        string likenessId,
        Func<PersistedPicturedConsent, bool> needed,
        Action<PersistedPicturedConsent> stamp)
    {
        if (string.IsNullOrWhiteSpace(likenessId))
        {
            return null;
        }

        PicturedConsentRecord? stamped = null;
        ChangeAndSay(file =>
        {
            int index = IndexOf(file, likenessId);
            if (index < 0)
            {
                return false;
            }

            var row = file.Records[index];
            // needed decides both whether to stamp and whether the file is rewritten and listeners
            // are told.
            bool changed = needed(row);
            if (changed)
            {
                stamp(row);
            }

            // A withdrawal shown as done throughout, including where nothing was left to withdraw.
            stamped = ToRecord(row);

            // False when the stamp was already there, so the file is not rewritten and no change
            // is announced, yet stamped still holds the record.
            return changed;
        });

        return stamped;
    }

    private void ChangeAndSay(Func<PicturedConsentFile, bool> change)
    {
        // Listeners are told after Change has returned and released the lock, so they do not hold
        // other threads' operations out while they run.
        if (Change(change))
        {
            PicturedConsentChange.Tell(Changed, this);
        }
    }

    /// <summary>
    /// Reads, alters and writes under the one lock every operation here takes, so a withdrawal
    /// cannot be lost to a save that read the file before it was rewritten; returns whether
    /// the change asked for any, so nobody is told the file changed when it is the same file.
    /// </summary>
    private bool Change(Func<PicturedConsentFile, bool> change)
    {
        lock (_gate)
        {
            var (readability, file) = Load();

            // Writing a transcription of nothing over a record these operations could not read would
            // be a word from us that someone said no — so the write is refused, whether the file
            // could not be read or was written by a newer program.
            if (readability == Readability.Unreadable)
            {
                throw Refused(PicturedConsentNotSavedReason.Unreadable, "The consent records could not be read, so they were not written over.");
            }

            if (readability == Readability.Newer)
            {
                throw Refused(PicturedConsentNotSavedReason.NewerFormat, "The consent records were written by a newer Calletec, so they were not written over.");
            }

            if (!change(file))
            {
                return false;
            }

            // Every write stamps the current format version, so a file read as version 0 is
            // written back as 1.
            file.FormatVersion = FormatVersion;

            var json = JsonSerializer.Serialize(file, InfrastructureJsonContext.Default.PicturedConsentFile);
            // The failure detail that TryReplace hands back becomes the inner exception.
            if (!AtomicTextFile.TryReplace(_path, json, out var saveProblem))
            {
                throw new PicturedConsentNotSavedException("The consent records could not be written.", saveProblem)
                {
                    Reason = PicturedConsentNotSavedReason.NotWritten,
                    FilePath = _path,
                };
            }

            return true;
        }
    }

    private PicturedConsentNotSavedException Refused(PicturedConsentNotSavedReason reason, string message)
        => new PicturedConsentNotSavedException(message) { Reason = reason, FilePath = _path };

    private enum Readability
    {
        Readable,
        Unreadable,
        Newer,
    }

    /// <summary>
    /// The lock belongs to this store instance and is taken by every read and every write.
    /// </summary>
    private readonly object _gate = new();

    private (Readability Readability, PicturedConsentFile File) Load()
    {
        var read = AtomicTextFile.TryRead(_path);

        // A file that is not there is the normal state before anyone has agreed to anything.
        if (read.Outcome == RecordReadOutcome.Absent)
        {
            return (Readability.Readable, new());
        }

        // Any outcome other than read or missing counts as unreadable, so a write will not replace
        // a file this could not open.
        if (read.Outcome != RecordReadOutcome.Read)
        {
            return (Readability.Unreadable, new());
        }

        // An empty or whitespace-only file holds no records and is treated like a missing one, so
        // the next write goes ahead.
        if (string.IsNullOrWhiteSpace(read.Text))
        {
            return (Readability.Readable, new());
        }

        try
        {
            var file = JsonSerializer.Deserialize(read.Text, InfrastructureJsonContext.Default.PicturedConsentFile);
            // A file holding the JSON literal null deserialises to null, and one whose records
            // property is null leaves Records null; both count as unreadable.
            if (file is null || file.Records is null)
            {
                // A file that deserialises to nothing is one this would overwrite to say nothing.
                return (Readability.Unreadable, new());
            }

            // A file stamped 2 while this build writes 1 is Newer: TryFind and List still read its
            // records, but Change refuses to write over it.
            return (file.FormatVersion > FormatVersion ? Readability.Newer : Readability.Readable, file);
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught here; any other exception from deserialising reaches
            // the caller.
            return (Readability.Unreadable, new());
        }
    }

    private static List<PicturedConsentRecord> Records(PicturedConsentFile file)
        => file.Records
            .Where(row => row is not null
                && !string.IsNullOrWhiteSpace(row.LikenessId)
                && !string.IsNullOrWhiteSpace(row.WordingVersion))
            .Select(ToRecord)
            .ToList();

    private static int IndexOf(PicturedConsentFile file, string likenessId)
        => file.Records.FindIndex(row =>
            row is not null && string.Equals(row.LikenessId, likenessId, StringComparison.Ordinal));

    /// <summary>
    /// Builds the record positionally, so the argument order must match PicturedConsentRecord's
    /// constructor.
    /// </summary>
    private static PicturedConsentRecord ToRecord(PersistedPicturedConsent row)
        => new(
            row.LikenessId,
            row.PersonPictured,
            row.ModelName,
            row.WordingVersion,
            // A row written without its ticked boxes is read as none ticked.
            row.BoxesTicked ?? [],
            row.RecordedAtUtc,
            row.TrainedAt,
            row.WithdrawnAtUtc,
            row.RetiredAtUtc,
            row.DraftLikenessId,
            row.VoiceScopeGivenAtUtc,
            row.VoiceWordingVersion,
            row.AwaitsStart);

    /// <summary>
    /// Copies the ticked boxes into a new list, so the written row does not share the record's
    /// collection.
    /// </summary>
    private static PersistedPicturedConsent Row(
        PicturedConsentRecord record,
        Dictionary<string, JsonElement>? unknown)
        => new()
        {
            LikenessId = record.LikenessId,
            PersonPictured = record.PersonPictured,
            ModelName = record.ModelName,
            WordingVersion = record.WordingVersion,
            BoxesTicked = [.. record.BoxesTicked],
            RecordedAtUtc = record.RecordedAtUtc,
            TrainedAt = record.TrainedAt,
            WithdrawnAtUtc = record.WithdrawnAtUtc,
            RetiredAtUtc = record.RetiredAtUtc,
            DraftLikenessId = record.DraftLikenessId,
            VoiceScopeGivenAtUtc = record.VoiceScopeGivenAtUtc,
            VoiceWordingVersion = record.VoiceWordingVersion,
            AwaitsStart = record.AwaitsStart,
            Unknown = unknown,
        };
}
