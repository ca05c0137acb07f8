/*
 * Turns the rows a calibration pass wrote into availability entries for each craft term, and reads
 * which model, checkpoint and vocabulary version the pass ran against. Both public entry points
 * share Read and Split. These skip blank lines, take the first non-empty line as the header, and
 * reject any row whose field count differs from it. Parse maps each row's availability text onto a
 * CraftAvailabilityState. ProvenanceFrom requires the model, checkpoint and vocabulary columns to
 * hold one value across all rows. Every problem throws InvalidOperationException naming the
 * one-based line, and nothing is returned partially.
 */
using System.Globalization;
using System.Text;

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// Reads the table a calibration pass leaves behind: one row per term, with the term's reference, its availability, and
/// the model, checkpoint and vocabulary version the pass ran against. The reader stops at reading it.
/// </summary>
public static class CraftAvailabilityCsv
{
    /// <summary>
    /// Header names are matched by Table.Column ordinally and case-sensitively, so a header spelt
    /// with other casing fails as a missing column.
    /// </summary>
    public const string ReferenceColumn = "reference";
    public const string AvailabilityColumn = "availability";
    public const string ModelColumn = "model";
    public const string CheckpointColumn = "lora";
    public const string VocabularyVersionColumn = "vocabularyVersion";

    /// <summary>
    /// These five strings are the only availability values StateOf accepts, compared ordinally; any
    /// other text throws rather than being mapped to a default.
    /// </summary>
    public const string Available = "available";
    public const string Unavailable = "unavailable";
    public const string NotReached = "not-reached";
    public const string NotPlanned = "not-planned";
    public const string AwaitingOperator = "awaiting-operator";

    /// <summary>Separates a model's file name from its length in bytes in the model and checkpoint columns.</summary>
    public const char IdentitySeparator = '@';

    /// <summary>
    /// Parse reads only the reference and availability columns. It takes the provenance as given,
    /// checks only its vocabulary version, and never compares it with the model or checkpoint
    /// columns in the rows.
    /// </summary>
    public static CraftAvailabilitySet Parse(
        IReadOnlyList<string> lines,
        CraftCalibrationProvenance provenance,
        CraftVocabulary vocabulary)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(provenance);
        ArgumentNullException.ThrowIfNull(vocabulary);

        // The version is checked before any line is read, so a table from another vocabulary fails
        // here even when every row would parse.
        if (!string.Equals(provenance.VocabularyVersion, "1.0", StringComparison.Ordinal))
        {
            // A verdict is a judgement about a rendered frame, and a frame is what a clause produced. A table read against a
            // different clause text is a judgement about a clause that is no longer there, attached to a term whose id is.
            throw new InvalidOperationException(
                $"The availability table was measured against vocabulary version \"{provenance.VocabularyVersion}\" and this build ships " +
                "\"1.0\". A verdict is a judgement about a frame, and a frame is what a clause produced, so a table " +
                "from another vocabulary cannot be read onto this one: a term keeping its id while its clause was rewritten would carry a verdict nobody " +
                "gave. Run the calibration pass again on this vocabulary.");
        }

        Table table = Read(lines);
        int referenceColumn = table.Column(ReferenceColumn);
        int availabilityColumn = table.Column(AvailabilityColumn);

        // The count is taken over the whole table first so the error for the first awaiting row
        // can say how many rows share that state; any such row still stops the parse.
        int pending = 0;
        foreach (Row row in table.Rows)
        {
            pending += string.Equals(row.Fields[availabilityColumn], AwaitingOperator, StringComparison.Ordinal) ? 1 : 0;
        }

        List<CraftAvailabilityEntry> entries = new(table.Rows.Count);
        foreach (Row row in table.Rows)
        {
            string raw = row.Fields[referenceColumn];
            // A reference that does not parse stops the whole read, and the parser's own reason is
            // appended to the message.
            if (!CraftReference.TryParse(raw, out CraftReference reference, out string? reason))
            {
                throw new InvalidOperationException(
                    $"The availability table names \"{raw}\" on line {Number(row.Line)}, which is not a term this vocabulary can look up. {reason}");
            }

            string availability = row.Fields[availabilityColumn];
            entries.Add(new CraftAvailabilityEntry(
                reference,
                StateOf(availability, reference, row, pending, table.Rows.Count, vocabulary),
                Evidence(row, availability)));
        }

        // The set is built only once every row has produced an entry, in table order.
        return CraftAvailabilitySet.From(provenance, entries, vocabulary);
    }

    /// <summary>
    /// Reads the provenance out of a table the pass wrote, for the chooser to commission against. Three columns answer to
    /// three facts, and each agrees across every row or the table is two measurements stapled together.
    /// </summary>
    public static CraftCalibrationProvenance ProvenanceFrom(IReadOnlyList<string> lines, DateTimeOffset measuredUtc)
    {
        ArgumentNullException.ThrowIfNull(lines);
        Table table = Read(lines);
        // Columns are looked up before the row count is checked, so a header lacking one of them
        // reports the missing column even when the table has no rows.
        int modelColumn = table.Column(ModelColumn);
        int checkpointColumn = table.Column(CheckpointColumn);
        int vocabularyColumn = table.Column(VocabularyVersionColumn);

        if (table.Rows.Count == 0)
        {
            throw new InvalidOperationException(
                "The availability table carries a header and no rows, so nothing in it says which model the pass ran against.");
        }

        Row first = table.Rows[0];
        // Every row, the first included, is compared ordinally with the first row, and the first
        // mismatch throws naming both lines.
        foreach (Row row in table.Rows)
        {
            Agree(row, first, modelColumn, ModelColumn);
            Agree(row, first, checkpointColumn, CheckpointColumn);
            Agree(row, first, vocabularyColumn, VocabularyVersionColumn);
        }

        // Since all rows agree, the first row's values stand for the whole table. The provenance
        // is validated before it is returned.
        CraftCalibrationProvenance provenance = new(
            Identity(first, modelColumn, ModelColumn),
            Identity(first, checkpointColumn, CheckpointColumn),
            first.Fields[vocabularyColumn],
            measuredUtc);
        provenance.EnsureValid();
        return provenance;
    }

    private static CraftAvailabilityState StateOf(
        string state,
        CraftReference term,
        Row row,
        int awaiting,
        int rows,
        CraftVocabulary vocabulary)
    {
        switch (state)
        {
            case Available: return CraftAvailabilityState.Available;
            case Unavailable: return CraftAvailabilityState.Unavailable;
            case NotReached: return CraftAvailabilityState.Unjudged;
            // For example, a not-planned term whose clause is empty becomes Excluded. A
            // not-planned term with a clause, or one the vocabulary cannot resolve, stays
            // Unjudged.
            case NotPlanned:
                // A term with no clause cannot be withheld, because there is nothing to withhold it with.
                return vocabulary.TryResolve(term, out CraftTerm resolved, out _) && resolved.Clause.Length == 0
                    ? CraftAvailabilityState.Excluded
                    : CraftAvailabilityState.Unjudged;
            case AwaitingOperator:
                throw new InvalidOperationException(
                    $"The availability table gives \"{term}\" the state {AwaitingOperator} on line {Number(row.Line)}, and " +
                    $"{Number(awaiting)} of its {Number(rows)} rows say the same. A frame arrived for that term and nobody has judged the frame " +
                    "yet. FR-C7 makes the judging the test: a term is available because the operator looked at its frame, not because the " +
                    "render returned. Supply the operator's verdicts to the tabulator and read the table it writes.");
            default:
                throw new InvalidOperationException(
                    $"The availability table gives \"{term}\" the state \"{state}\" on line {Number(row.Line)}, which is not one this reader " +
                    $"knows. It reads {Available}, {Unavailable}, {NotReached}, {NotPlanned} and {AwaitingOperator}. A state nobody can read must not be counted as " +
                    "anything: reading it as one that draws would leave the term in the shipped set.");
        }
    }

    private static string Evidence(Row row, string state) =>
        $"the availability table, line {Number(row.Line)}, availability \"{state}\"";

    private static void Agree(Row row, Row first, int column, string name)
    {
        if (!string.Equals(row.Fields[column], first.Fields[column], StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"The availability table names \"{first.Fields[column]}\" in its {name} column on line {Number(first.Line)} and " +
                $"\"{row.Fields[column]}\" on line {Number(row.Line)}. One table covers one pass, so two answers there means two bookings were " +
                "read as one.");
        }
    }

    private static CraftModelIdentity Identity(Row row, int column, string name)
    {
        string value = row.Fields[column];
        // The last separator splits name from length, so "a@b@10" gives name "a@b" and length 10.
        // A missing separator (-1) or an empty name (0) is rejected. NumberStyles.None allows only
        // digits, so a sign, spaces or an empty length also fail.
        int at = value.LastIndexOf(IdentitySeparator);
        if (at <= 0 || !long.TryParse(value.AsSpan(at + 1), NumberStyles.None, CultureInfo.InvariantCulture, out long length))
        {
            throw new InvalidOperationException(
                $"The availability table writes \"{value}\" in its {name} column on line {Number(row.Line)}. A model is named and measured together, " +
                $"written as the file name, an at sign and its length in bytes, because a name alone survives the file being replaced and a length " +
                "alone names two files.");
        }

        return new CraftModelIdentity(value[..at], length);
    }

    /// <summary>
    /// Line numbers are one-based positions in the input, blank lines included, so every message
    /// points at the line as it stands in the source.
    /// </summary>
    private static Table Read(IReadOnlyList<string> lines)
    {
        List<Row> rows = [];
        string[]? header = null;
        int headerLine = 0;

        for (int index = 0; index < lines.Count; index++)
        {
            string line = lines[index];
            if (line.Length == 0)
            {
                continue;
            }

            string[] fields = Split(line);
            if (header is null)
            {
                header = fields;
                headerLine = index + 1;
                continue;
            }

            // A short or long row throws instead of being padded or truncated, so no field is ever
            // read from a neighbouring column.
            if (fields.Length != header.Length)
            {
                throw new InvalidOperationException(
                    $"Line {Number(index + 1)} of the availability table carries {Number(fields.Length)} fields and its header carries " +
                    $"{Number(header.Length)}. A row read against the wrong header reads one column as another, and every state in it would be a value " +
                    "from somewhere else.");
            }

            rows.Add(new Row(index + 1, fields));
        }

        // No lines at all, or only blank ones, leave the header unset and throw.
        return header is null
            ? throw new InvalidOperationException(
                "The availability table is empty, so it names no columns and covers no term. An empty table is not a pass that withheld nothing.")
            : new Table(header, headerLine, rows);
    }

    /// <summary>A field quoted so a comma inside it stays one field.</summary>
    private static string[] Split(string line)
    {
        // Splits on commas outside quotes, so a,"b,c",d gives three fields: a, b,c and d. Fields
        // are not trimmed.
        List<string> fields = [];
        StringBuilder current = new();
        bool quoted = false;

        for (int index = 0; index < line.Length; index++)
        {
            char ch = line[index];
            if (quoted)
            {
                if (ch != '"')
                {
                    current.Append(ch);
                }
                else if (index + 1 < line.Length && line[index + 1] == '"')
                {
                    current.Append('"');
                    index++;
                }
                else
                {
                    quoted = false;
                }
            }
            else if (ch == '"' && current.Length == 0)
            {
                quoted = true;
            }
            else if (ch == ',')
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }

        // The last field is always added, so a trailing comma yields an empty final field and an
        // empty-looking line still has one field.
        fields.Add(current.ToString());
        return [.. fields];
    }

    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    private sealed record Row(int Line, string[] Fields);

    private sealed record Table(string[] Header, int HeaderLine, IReadOnlyList<Row> Rows)
    {
        /// <summary>
        /// When the header repeats a name, the first occurrence wins.
        /// </summary>
        public int Column(string name)
        {
            for (int index = 0; index < Header.Length; index++)
            {
                if (string.Equals(Header[index], name, StringComparison.Ordinal))
                {
                    return index;
                }
            }

            throw new InvalidOperationException(
                $"The availability table's header on line {HeaderLine.ToString(CultureInfo.InvariantCulture)} carries no \"{name}\" column, so there is " +
                $"nothing in it to read that fact from. The columns it does carry are: {string.Join(", ", Header)}.");
        }
    }
}
