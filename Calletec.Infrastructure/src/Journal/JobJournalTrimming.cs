/*
 * Copies a prefix of a job journal without the older kind=Progress lines of each job, in two
 * passes over the file. The first pass walks the prefix line by line through a growing buffer. It
 * sorts each line into a job's progress candidates by its JSON shape alone, or reads any other
 * line the way the replay does to mark jobs with rented submissions. Between the passes, each
 * eligible job's newest candidate is read again from disk and fully deserialized, and only then
 * are the older candidates recorded as byte ranges. The second pass streams every byte outside
 * those ranges to the destination, so kept lines stay byte-for-byte identical.
 */
using System.Buffers;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Journal;

/// <summary>
/// Removes the superseded <see cref="JobJournalEntryKind.Progress"/> records from a job journal, and
/// nothing else.
/// </summary>
/// <remarks>
/// Per job, every <c>kind=Progress</c> record but the newest is dropped, provided the job has at least
/// two of them, none of its records marks it as a rented submission, and the newest still deserializes
/// as that job's progress record. Every other line is copied as it is.
/// </remarks>
internal static class JobJournalTrimming
{
    /// <summary>The size of the buffers the journal is read through.</summary>
    internal const int ReadBufferBytes = 1024 * 1024;

    /// <summary>
    /// Stripped only from the line at offset 0, both when classifying lines and when reading the
    /// newest candidate again; its bytes still count in that line's offset and length.
    /// </summary>
    private static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];

    /// <summary>
    /// Copies the first <paramref name="prefixLength"/> bytes of the journal, minus the lines this
    /// drops, to <paramref name="destination"/>.
    /// </summary>
    /// <remarks>
    /// Returns false, and writes nothing, when there is nothing to drop.
    /// </remarks>
    public static bool WriteTrimmed(string path, long prefixLength, Stream destination, out int linesDropped)
        => WriteTrimmed(path, prefixLength, destination, 16 * 1024 * 1024, out linesDropped);

    /// <param name="longestLine">
    /// The longest line content that is read at all; a longer line is never dropped.
    /// </param>
    internal static bool WriteTrimmed(
        string path,
        long prefixLength,
        Stream destination,
        int longestLine,
        out int linesDropped)
    {
        // The limit sizes the buffer in ForEachLine and decides which lines are visited at all, so
        // it has to be positive.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(longestLine);

        // Keyed by the raw Guid, so candidates and rented marks found on different lines meet in
        // one JobLines per job, whichever line comes first.
        var jobs = new Dictionary<Guid, JobLines>();
        ForEachLine(path, prefixLength, longestLine, (offset, length, content) =>
        {
            // A blank line is kept as it is.
            if (content.IsEmpty || content.Trim(" \t"u8).IsEmpty)
            {
                return;
            }

            // Only the shape check decides candidacy here; whether a line really deserializes as
            // that job's progress is checked later, and only for each job's newest candidate.
            if (TryReadProgressShape(content, out var job))
            {
                // The recorded range is the whole line, terminator included (and the BOM on the
                // first line), so dropping it removes the line completely.
                LinesOf(jobs, job).Candidates.Add((offset, length));
                return;
            }

            // Any other line is read the way the replay reads it, so a rented submission marks its
            // job as one whose progress is never dropped.
            foreach (var journalled in ReadAsReplayDoes(content))
            {
                if (Calletec.Infrastructure.RunPod.RemoteRunRecord.IsRentedSubmission(journalled, out _))
                {
                    // Every record the line holds is checked, so one rented submission anywhere in
                    // the prefix, before or after the progress lines, keeps all of that job's
                    // progress.
                    LinesOf(jobs, journalled.JobId.Value).Rented = true;
                }
            }
        });

        // Ranges are gathered job by job, so they are out of file order until they are sorted
        // below.
        var dropped = new List<(long Offset, int Length)>();
        foreach (var (job, lines) in jobs)
        {
            // A job with a single candidate has nothing older to drop.
            if (lines.Rented || lines.Candidates.Count < 2)
            {
                continue;
            }

            // The newest candidate is last because lines are visited in file order; for example,
            // with candidates at offsets 100, 400 and 900, the line at 900 is checked, and the
            // lines at 100 and 400 are dropped if it passes.
            var (offset, length) = lines.Candidates[^1];
            // If the newest line does not read back as this job's progress, nothing of the job is
            // dropped, so a job is never left with only unreadable progress.
            if (!KeepsTheLastProgress(path, offset, length, new JobId(job)))
            {
                continue;
            }

            dropped.AddRange(lines.Candidates.Take(lines.Candidates.Count - 1));
        }

        // The out count is set on both paths and is zero when nothing is dropped.
        linesDropped = dropped.Count;
        if (dropped.Count == 0)
        {
            // The destination is untouched here, so the result alone tells the caller whether
            // anything was written.
            return false;
        }

        // CopyKept moves forward through the source, so the ranges must be in ascending offset;
        // they never overlap because each is a distinct whole line.
        dropped.Sort((left, right) => left.Offset.CompareTo(right.Offset));
        CopyKept(path, prefixLength, dropped, destination);
        return true;
    }

    /// <summary>
    /// Creates a job's entry on first sight, whether that comes from a progress candidate or from a
    /// rented mark.
    /// </summary>
    private static JobLines LinesOf(Dictionary<Guid, JobLines> jobs, Guid job)
    {
        if (!jobs.TryGetValue(job, out var lines))
        {
            lines = new JobLines();
            jobs[job] = lines;
        }

        return lines;
    }

    /// <summary>The last progress record must deserialize as one; until it does, everything above it stays.</summary>
    /// <remarks>
    /// The shape of a progress record is what a line is picked out by; this is what makes <em>dropping</em>
    /// the older ones depend on the newest line parsing as that job's record at all.
    /// </remarks>
    private static bool KeepsTheLastProgress(string path, long offset, int length, JobId job)
    {
        // A fresh stream is opened for each eligible job, and FileShare.ReadWrite does not block
        // other handles that read or write the journal.
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        source.Position = offset;

        var line = new byte[length];
        // ReadExactly throws if the file has become shorter since the first pass, rather than
        // checking a partial line.
        source.ReadExactly(line);

        // The BOM is stripped only when this candidate is the file's first line; the newline and
        // one carriage return are stripped as well.
        var text = System.Text.Encoding.UTF8.GetString(Content(line, offset == 0));
        // A cheap pre-check: the text JobId gives for this job must appear somewhere in the line
        // before the full deserialization runs.
        if (!text.Contains(job.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // Uses the same options as the replay, so a line passes only as a Progress record that
            // has a progress payload and belongs to this very job.
            var record = InfrastructureJson.DeserializeOptions<JobJournalEntry>(text);
            return record is { Kind: JobJournalEntryKind.Progress, Progress: not null } && record.JobId == job;
        }
        catch (System.Text.Json.JsonException)
        {
            // A line that fails to deserialize keeps all of the job's older progress.
            return false;
        }
    }

    /// <summary>
    /// The records a line deserializes to, split at carriage returns, through the same
    /// <see cref="InfrastructureJson.DeserializeOptions{T}"/> call the replay uses.
    /// </summary>
    /// <remarks>
    /// A part that does not deserialize is skipped.
    /// </remarks>
    private static List<JobJournalEntry> ReadAsReplayDoes(ReadOnlySpan<byte> content)
    {
        var records = new List<JobJournalEntry>();
        // Each part is read on its own, so a line that holds a rented submission beside other
        // records across a carriage return still marks its job.
        foreach (var text in System.Text.Encoding.UTF8.GetString(content).Split('\r'))
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            try
            {
                // A null result adds nothing to the list.
                var record = InfrastructureJson.DeserializeOptions<JobJournalEntry>(text);
                if (record is not null)
                {
                    records.Add(record);
                }
            }
            catch (System.Text.Json.JsonException)
            {
            }
        }

        return records;
    }

    /// <summary>
    /// Whether a line is a single <c>kind=Progress</c> object carrying its <c>jobId</c> and a
    /// <c>progress</c> object, and so a candidate for dropping.
    /// </summary>
    /// <remarks>
    /// Never a guess: a carriage return anywhere in the line, a known field that appears twice or in
    /// another case, a <c>jobKind</c> or <c>parameters</c> that is not null, or anything after the
    /// object answers false.
    /// </remarks>
    private static bool TryReadProgressShape(ReadOnlySpan<byte> content, out Guid job)
    {
        job = default;
        // Any line with a carriage return is read part by part on the replay side, so it is never
        // a candidate.
        if (content.Contains((byte)'\r'))
        {
            return false;
        }

        // The reader uses default options, so comments or trailing commas make it throw, and the
        // line answers false.
        var reader = new System.Text.Json.Utf8JsonReader(content);
        var recognizedKind = false;
        var hasJobId = false;
        var hasProgress = false;
        var hasJobKind = false;
        var hasParameters = false;
        // True once kind is the string Progress, compared ordinally and case-sensitively.
        var progressIsAnObject = false;
        var jobId = Guid.Empty;

        try
        {
            // The line must open with an object; an array or a scalar gives false.
            if (!reader.Read() || reader.TokenType != System.Text.Json.JsonTokenType.StartObject)
            {
                return false;
            }

            while (reader.Read() && reader.TokenType != System.Text.Json.JsonTokenType.EndObject)
            {
                if (reader.TokenType != System.Text.Json.JsonTokenType.PropertyName)
                {
                    return false;
                }

                var field = FieldOf(ref reader);
                // Unreadable means a known name written in another case, and it answers false; the
                // Read that follows moves onto the field's value.
                if (field == Field.Unreadable || !reader.Read())
                {
                    return false;
                }

                // A field that is present more than once would be read from its last occurrence by the
                // deserializer, so such a line is never taken for a candidate.
                switch (field)
                {
                    case Field.Kind:
                        if (recognizedKind)
                        {
                            return false;
                        }

                        recognizedKind = true;
                        // ValueTextEquals compares the unescaped value, so an escaped spelling of
                        // Progress matches too.
                        progressIsAnObject = reader.TokenType == System.Text.Json.JsonTokenType.String
                            && reader.ValueTextEquals("Progress"u8);
                        // Any other kind, or a kind that is not a string, ends the check at once.
                        if (!progressIsAnObject)
                        {
                            return false;
                        }

                        break;
                    case Field.JobId:
                        if (hasJobId)
                        {
                            return false;
                        }

                        hasJobId = true;
                        // The ID must be a JSON string, and any text Guid.TryParse accepts is
                        // taken.
                        if (reader.TokenType != System.Text.Json.JsonTokenType.String
                            || !Guid.TryParse(reader.GetString(), out jobId))
                        {
                            return false;
                        }

                        break;
                    case Field.JobKind:
                        if (hasJobKind)
                        {
                            return false;
                        }

                        hasJobKind = true;
                        // jobKind may be absent or explicitly null; any value makes the line
                        // something other than a plain progress record.
                        if (reader.TokenType != System.Text.Json.JsonTokenType.Null)
                        {
                            return false;
                        }

                        break;
                    case Field.Parameters:
                        if (hasParameters)
                        {
                            return false;
                        }

                        hasParameters = true;
                        // The same rule as for jobKind: absent or null only.
                        if (reader.TokenType != System.Text.Json.JsonTokenType.Null)
                        {
                            return false;
                        }

                        break;
                    case Field.Progress:
                        if (hasProgress)
                        {
                            return false;
                        }

                        hasProgress = true;
                        // progress must be an object. Its contents are not read here; they are
                        // judged only if this line turns out to be the newest candidate.
                        if (reader.TokenType != System.Text.Json.JsonTokenType.StartObject)
                        {
                            return false;
                        }

                        // Skip moves to the matching EndObject, so the loop resumes at the next
                        // property name.
                        reader.Skip();
                        break;
                    case Field.Other:
                        // Unknown fields may hold any value; Skip passes over a nested object or
                        // array and leaves a scalar where it is.
                        reader.Skip();
                        break;
                    default:
                        return false;
                }
            }

            // The reader must sit on the top-level EndObject, and a further Read must find
            // nothing; trailing whitespace passes, while a second value throws under default
            // options and lands in the catch.
            if (reader.TokenType != System.Text.Json.JsonTokenType.EndObject || reader.CurrentDepth != 0
                || reader.Read())
            {
                return false;
            }
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }

        job = jobId;
        // A missing kind, jobId or progress answers false; for example, an object with jobId and
        // progress but no kind is not a candidate.
        return progressIsAnObject && hasJobId && hasProgress;
    }

    /// <summary>
    /// The field a property name is, compared ordinally against the written spelling, and
    /// <see cref="Field.Other"/> for any name that is none of them.
    /// </summary>
    /// <remarks>
    /// A name that matches one of the five only when case is ignored is <see cref="Field.Unreadable"/>.
    /// </remarks>
    private static Field FieldOf(ref System.Text.Json.Utf8JsonReader reader)
    {
        // Ordinal against the exact spellings first, which needs no string per name.
        if (reader.ValueTextEquals("kind"u8))
        {
            return Field.Kind;
        }

        if (reader.ValueTextEquals("jobId"u8))
        {
            return Field.JobId;
        }

        if (reader.ValueTextEquals("jobKind"u8))
        {
            return Field.JobKind;
        }

        if (reader.ValueTextEquals("parameters"u8))
        {
            return Field.Parameters;
        }

        if (reader.ValueTextEquals("progress"u8))
        {
            return Field.Progress;
        }

        // Reached only for names that match none of the five exactly; GetString unescapes the name
        // and allocates a string for it.
        var name = reader.GetString() ?? string.Empty;
        if (!name.Equals("kind", StringComparison.OrdinalIgnoreCase)
            && !name.Equals("jobId", StringComparison.OrdinalIgnoreCase)
            && !name.Equals("jobKind", StringComparison.OrdinalIgnoreCase)
            && !name.Equals("parameters", StringComparison.OrdinalIgnoreCase)
            && !name.Equals("progress", StringComparison.OrdinalIgnoreCase))
        {
            // Other covers every name that differs from all five in more than case.
            return Field.Other;
        }

        // For example, JobId or PROGRESS land here and reject the line.
        return Field.Unreadable;
    }

    /// <summary>A line without its trailing newline, with the BOM a file opens with taken off the first one.</summary>
    private static ReadOnlySpan<byte> Content(ReadOnlySpan<byte> line, bool first)
    {
        // Only the file's first line may carry the BOM; anywhere else these bytes count as
        // content.
        if (first && line.StartsWith(Utf8Bom))
        {
            line = line[Utf8Bom.Length..];
        }

        // One LF and then one CR are stripped, so CR LF and LF endings both leave the bare
        // content, and a second CR before them stays.
        if (!line.IsEmpty && line[^1] == (byte)'\n')
        {
            line = line[..^1];
        }

        if (!line.IsEmpty && line[^1] == (byte)'\r')
        {
            line = line[..^1];
        }

        return line;
    }

    private static void ForEachLine(string path, long length, int longestLine, LineVisitor visit)
    {
        // The longest line worth holding: its content, a leading BOM and a "\r\n" terminator.
        var capacity = (int)Math.Min(Array.MaxLength, longestLine + Utf8Bom.Length + 2L);

        // For example, the default limit of 16 MiB gives a capacity of 16 MiB plus 5 bytes, while
        // the buffer starts at 1 MiB and grows only for a line that needs more.
        var buffer = new byte[Math.Min(ReadBufferBytes, capacity)];
        // A one-byte FileStream buffer leaves the buffering to the array here.
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1,
            FileOptions.SequentialScan);

        var filled = 0;
        var offset = 0L;
        // Only the first length bytes are read, even if the file has grown since.
        var remaining = length;

        // A line longer than the buffer can hold is never visited: it is discarded up to its newline.
        var discarding = false;

        while (true)
        {
            // Once the prefix is used up, the loop runs once more to visit the lines already in
            // the buffer.
            if (remaining > 0)
            {
                var read = source.Read(buffer, filled, (int)Math.Min(buffer.Length - filled, remaining));
                if (read == 0)
                {
                    // A zero read before the prefix is used up means the file is now shorter than
                    // the length the caller gave.
                    throw new EndOfStreamException("The journal shrank while it was trimmed.");
                }

                filled += read;
                remaining -= read;
            }

            var start = 0;
            if (discarding)
            {
                // While discarding, the overlong line is skipped up to its newline, and the lines
                // after it are handled from the same buffer.
                var ends = buffer.AsSpan(0, filled).IndexOf((byte)'\n');
                if (ends < 0)
                {
                    // offset is the file position of buffer index 0, so it moves forward by
                    // everything thrown away.
                    offset += filled;
                    filled = 0;

                    if (remaining == 0)
                    {
                        // The overlong line ran to the end of the prefix without a newline, so
                        // nothing is left to visit.
                        return;
                    }

                    continue;
                }

                start = ends + 1;
                discarding = false;
            }

            int end;
            while ((end = buffer.AsSpan(start, filled - start).IndexOf((byte)'\n')) >= 0)
            {
                var lineLength = end + 1;
                // Each visited span includes its newline, so the recorded ranges cover whole
                // lines.
                VisitWithinTheLimit(offset + start, buffer.AsSpan(start, lineLength), longestLine, visit);
                start += lineLength;
            }

            if (remaining == 0)
            {
                // The last line of the prefix, even without its newline.
                if (filled > start)
                {
                    // This last line can still be dropped; its range simply ends at the prefix
                    // length.
                    VisitWithinTheLimit(offset + start, buffer.AsSpan(start, filled - start), longestLine, visit);
                }

                return;
            }

            // The buffer never exceeds capacity, so this holds only when one unfinished line fills
            // a capacity-sized buffer from index 0.
            if (filled - start >= capacity)
            {
                // One line is longer than the buffer can ever hold and its newline is not in sight yet.
                discarding = true;
                // The discarded line is never visited, so CopyKept copies it like any line that is
                // not dropped.
                offset += filled;
                filled = 0;

                // Nothing of the discarded line is read again, so the grown buffer is given back.
                if (buffer.Length > ReadBufferBytes)
                {
                    buffer = new byte[ReadBufferBytes];
                }

                continue;
            }

            // A start above zero means lines were consumed, so space is made by moving the tail
            // down; with free space left, the next pass just reads more; for example, a 3 MiB line
            // doubles a 1 MiB buffer to 2 MiB and then 4 MiB, capped at capacity.
            if (start > 0)
            {
                // The unfinished line moves to the front of the buffer.
                Buffer.BlockCopy(buffer, start, buffer, 0, filled - start);
                filled -= start;
                offset += start;
            }
            else if (filled == buffer.Length)
            {
                // The line fills the whole buffer: it doubles, up to the capacity.
                Array.Resize(ref buffer, (int)Math.Min(capacity, 2L * buffer.Length));
            }
        }
    }

    private static void VisitWithinTheLimit(long offset, ReadOnlySpan<byte> line, int longestLine, LineVisitor visit)
    {
        // A line whose content is longer than longestLine is not visited, and so is always kept.
        var content = Content(line, offset == 0);
        if (content.Length <= longestLine)
        {
            // The visitor gets the whole line's length, BOM and terminator included, for its byte
            // range, and only the stripped content to judge.
            visit(offset, line.Length, content);
        }
    }

    private static void CopyKept(string path, long length, List<(long Offset, int Length)> dropped, Stream destination)
    {
        // Copies everything between the dropped lines, in file order.
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1,
            FileOptions.SequentialScan);

        // One buffer serves every gap between dropped ranges.
        var buffer = new byte[ReadBufferBytes];
        long position = 0;
        foreach (var (offset, dropLength) in dropped)
        {
            Copy(source, position, offset, buffer, destination);
            // For example, dropping (100, 50) and (400, 60) copies bytes 0 to 100, then 150 to
            // 400, then 460 to length.
            position = offset + dropLength;
        }

        // The tail stops at the prefix length, so anything appended after it is not copied.
        Copy(source, position, length, buffer, destination);
    }

    private static void Copy(FileStream source, long from, long to, byte[] buffer, Stream destination)
    {
        // Seeking for each gap makes it independent of where the last read stopped; the gap
        // between two adjacent dropped lines copies nothing.
        source.Position = from;

        var remaining = to - from;
        while (remaining > 0)
        {
            var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (read == 0)
            {
                throw new EndOfStreamException("The journal shrank while it was trimmed.");
            }

            destination.Write(buffer, 0, read);
            remaining -= read;
        }
    }

    /// <summary>
    /// Other lets a line stay a candidate, while Unreadable rejects it.
    /// </summary>
    private enum Field
    {
        Other,
        Kind,
        JobId,
        JobKind,
        Parameters,
        Progress,
        Unreadable,
    }

    /// <summary>
    /// Per-job state built during the first pass and read between the passes.
    /// </summary>
    private sealed class JobLines
    {
        /// <summary>
        /// It is never cleared, so a single rented record rules out the whole job.
        /// </summary>
        public bool Rented { get; set; }

        /// <remarks>In the order they appear in the journal, which the file is read in.</remarks>
        public List<(long Offset, int Length)> Candidates { get; } = [];
    }

    /// <summary>One line's worth of a file being read through (<see cref="ForEachLine"/>).</summary>
    private delegate void LineVisitor(long offset, int length, ReadOnlySpan<byte> content);
}
