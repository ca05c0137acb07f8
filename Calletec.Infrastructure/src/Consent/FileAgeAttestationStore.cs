/*
 * Keeps an append-only JSON file of age attestations. Each record holds who attested, when, the
 * copy version, and the SHA-256 of each photograph with an optional refused-reading years figure.
 * Every List and Save reads the whole file again under one instance lock. Save appends to what it
 * read and replaces the whole file through AtomicTextFile. Rows that fail to parse are kept as raw
 * JSON text and written back ahead of the readable ones, and a file that exists but cannot be read
 * or parsed makes both List and Save throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Calletec.Core.Consent;
using Calletec.Infrastructure.Journal;

namespace Calletec.Infrastructure.Consent;

/// <summary>
/// Consent's own record of what was confirmed, held beside it: who confirmed it, and when, on which
/// photographs, and against which wording. The photograph's own name is never trusted with that - it can
/// be renamed - so what is kept is its hash.
///
/// Nothing is ever removed from here: a likeness's pictures are replaced and re-flagged without limit,
/// and "what was the adult whose words these are the words of saying, and how" is the question this store
/// exists to answer, about something deleted months ago.
/// </summary>
public sealed class FileAgeAttestationStore : IAgeAttestationStore
{
    /// <summary>
    /// Written into every file; Load never reads it back.
    /// </summary>
    public const int FormatVersion = 1;
    private readonly string _path;
    /// <summary>
    /// Serialises List's read and Save's read-append-replace, within this instance only.
    /// </summary>
    private readonly object _gate = new();

    public FileAgeAttestationStore(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // The file lives under the app data root at likenesses/age-attestations.json.
        _path = Path.Combine(paths.Root, "likenesses", "age-attestations.json");
    }

    internal FileAgeAttestationStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    public string FilePath => _path;

    /// <summary>
    /// Returns only the rows that parsed, while the raw unread rows stay internal; a missing or
    /// blank file lists as empty.
    /// </summary>
    public IReadOnlyList<AgeAttestationRecord> List()
    {
        lock (_gate)
        {
            return !Load(out var records, out _)
                ? throw new IOException("The age attestations could not be read.")
                : records;
        }
    }

    public void Save(AgeAttestationRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A blank AttestedBy is refused before the file is read or written.
        ArgumentException.ThrowIfNullOrWhiteSpace(record.AttestedBy);
        lock (_gate)
        {
            // Writing over a file we could not read would destroy the history - the one record that cannot
            // be recomposed later - so an unreadable store refuses the save rather than replacing it.
            if (!Load(out var records, out var unread))
            {
                throw new IOException("The age attestations could not be read, so they were not written over.");
            }

            // The new record goes after the existing readable records, and Write also puts every
            // raw unread row ahead of them all.
            records.Add(record);
            // The old rows plus the new one replace the file in a single step; if that fails, the
            // thrown exception carries the inner error.
            if (!AtomicTextFile.TryReplace(_path, Write(records, unread), out var error))
            {
                throw new IOException("The age attestation could not be written.", error);
            }
        }
    }

    // A record this build cannot read is carried through the rewrite all the same: refusing it would
    // stop a new record being saved until Calletec was downgraded again, and deleting it would destroy
    // what a later build was relying on. It is returned for that, and for no one else - a record is
    // kept only for "who, when, and on which photographs", so one that does not have all three proves
    // nothing, and nothing draws a conclusion from it.
    private bool Load(out List<AgeAttestationRecord> records, out List<string> unread)
    {
        // Callers use these lists only when the method returns true; after a false return they may
        // be empty or partly filled.
        records = [];
        unread = [];
        var read = AtomicTextFile.TryRead(_path);
        // No file yet counts as an empty store, not an error, so the first Save can create it.
        if (read.Outcome == RecordReadOutcome.Absent)
        {
            return true;
        }

        // Any outcome other than NotPresent or Read counts as a failed load.
        if (read.Outcome != RecordReadOutcome.Read)
        {
            return false;
        }

        // A blank file is treated as an empty store, the same as a missing one.
        if (string.IsNullOrWhiteSpace(read.Text))
        {
            return true;
        }

        try
        {
            using var document = JsonDocument.Parse(read.Text);
            // The root must be an object holding a records array; any other shape fails the whole
            // load instead of being read as empty.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("records", out var rows)
                || rows.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            foreach (var row in rows.EnumerateArray())
            {
                var record = Read(row);
                if (record is null)
                {
                    // The row's exact text is kept so that Write can put it back unchanged.
                    unread.Add(row.GetRawText());
                    Trace.TraceWarning("age attestations: a record in {0} could not be read and was skipped", _path);
                }
                else
                {
                    records.Add(record);
                }
            }

            return true;
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException)
        {
            // A parse error partway through discards the records already read, so no caller acts
            // on a partial list.
            records = [];
            return false;
        }
    }

    // A record that does not say all three of "who", "when", and "what it was confirmed against" is not a
    // record - keeping it would hand a caller evidence of an adult confirming something when all there
    // is is a file that says it did. And a date it does not understand is one of those missing parts, so
    // it makes the record unreadable: only a photograph line's refusal year may be absent, because that
    // answer was genuinely given as "none" - writing that down is the answer, not its absence.
    private static AgeAttestationRecord? Read(JsonElement row)
    {
        // A present attestedAtUtc that is not a string, or is a string DateTimeOffset cannot
        // parse, rejects the row here; past this check, the Parse when the record is built cannot
        // throw.
        if (row.ValueKind == JsonValueKind.Object
            && row.TryGetProperty("attestedAtUtc", out var date)
            && (date.ValueKind != JsonValueKind.String
                || !DateTimeOffset.TryParse(date.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out _)))
        {
            return null;
        }

        // All four fields must be present with the right JSON kind, and a single absent or
        // mistyped one rejects the row.
        if (row.ValueKind != JsonValueKind.Object
            || !row.TryGetProperty("attestedBy", out var who) || who.ValueKind != JsonValueKind.String
            || !row.TryGetProperty("attestedAtUtc", out var at) || at.ValueKind != JsonValueKind.String
            || !row.TryGetProperty("copyVersion", out var version) || version.ValueKind != JsonValueKind.String
            || !row.TryGetProperty("photographs", out var photographs) || photographs.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var named = new List<AttestedPhotograph>();
        foreach (var photograph in photographs.EnumerateArray())
        {
            if (photograph.ValueKind == JsonValueKind.Object
                && photograph.TryGetProperty("sha256", out var hash) && hash.ValueKind == JsonValueKind.String)
            {
                // The years figure is kept only when it is a JSON number; a JSON null or any other
                // kind reads as no figure.
                double? years = photograph.TryGetProperty("refusedReadingYears", out var answer)
                    && answer.ValueKind == JsonValueKind.Number
                    ? answer.GetDouble()
                    : null;
                named.Add(new AttestedPhotograph(hash.GetString()!, years));
            }
        }

        // RoundtripKind reads back the offset that the "O" format in Write puts out, so a saved
        // time comes back as the same instant.
        return new AgeAttestationRecord(who.GetString()!,
            DateTimeOffset.Parse(at.GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            named, version.GetString()!);
    }

    private static string Write(IReadOnlyList<AgeAttestationRecord> records,
        IReadOnlyList<string> unread)
    {
        using var buffer = new MemoryStream();
        // The writer is disposed, which flushes it, before the buffer is read; reading inside the
        // block could return cut-off JSON.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("formatVersion", FormatVersion);
            writer.WriteStartArray("records");
            // Raw and ahead of the rest, so a record this build could not read is neither dropped
            // nor rewritten - it is exactly as it was found, or a later build finds nothing where
            // there was something.
            foreach (var raw in unread)
            {
                writer.WriteRawValue(raw);
            }

            foreach (var record in records)
            {
                writer.WriteStartObject();
                writer.WriteString("attestedBy", record.AttestedBy);
                // The "O" round-trip format keeps full precision and the offset, which matches how
                // Read parses it.
                writer.WriteString("attestedAtUtc", record.AttestedAtUtc.ToString("O", CultureInfo.InvariantCulture));
                writer.WriteString("copyVersion", record.CopyVersion);
                writer.WriteStartArray("photographs");
                foreach (var photograph in record.Photographs)
                {
                    writer.WriteStartObject();
                    writer.WriteString("sha256", photograph.ContentSha256);
                    // Null, NaN and infinities are all written as JSON null, because JSON has no
                    // form for the last two; all of them read back as no figure.
                    if (photograph.RefusedReadingYears is double years && double.IsFinite(years))
                    {
                        writer.WriteNumber("refusedReadingYears", years);
                    }
                    else
                    {
                        writer.WriteNull("refusedReadingYears");
                    }

                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.ToArray());
    }
}

/// <summary>
/// An in-memory store for the tests that are not about this store's file.
/// </summary>
internal sealed class MemoryAgeAttestationStore : IAgeAttestationStore
{
    /// <summary>
    /// Records are kept in insertion order; Save checks only for null, and nothing outlives the
    /// instance.
    /// </summary>
    private readonly List<AgeAttestationRecord> _records = [];

    /// <summary>
    /// Returns a copy, so a list a caller holds does not change when a later Save adds to the
    /// store.
    /// </summary>
    public IReadOnlyList<AgeAttestationRecord> List() => [.. _records];

    public void Save(AgeAttestationRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        _records.Add(record);
    }
}
