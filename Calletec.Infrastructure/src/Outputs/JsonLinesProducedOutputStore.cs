/*
 * Keeps an append-only ledger of produced files, one JSON object per line. Append validates a
 * record, makes sure the outputs folder exists, then hands one serialized line to the shared
 * cross-process appender. ReadAll walks only the complete lines back through the same serializer
 * context, so every record that reads back was written by ToJson.
 */
using Calletec.Core.Outputs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Serialization;
using Calletec.Infrastructure.Storage;

namespace Calletec.Infrastructure.Outputs;

/// <summary>
/// The produced-output ledger as a JSON-lines file at the application's data directory, with the
/// same adoption of the torn tail <see cref="CrossProcessJsonLines.TryAppendLine"/> gives the job
/// table and the log book, so a crash costs the unwritten record and nothing already written.
/// </summary>
public sealed class JsonLinesProducedOutputStore
{
    /// <summary>The file's name under the data directory's <c>outputs/</c> folder.</summary>
    public const string FileName = "produced.jsonl";

    /// <summary>Opens (without creating) the store under the paths' root.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="paths"/> is null.</exception>
    public JsonLinesProducedOutputStore(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Only the path is computed here; neither the folder nor the file is created until the
        // first Append.
        FilePath = Path.Combine(paths.Root, "outputs", FileName);
    }

    /// <summary>The store's backing file's path.</summary>
    public string FilePath { get; }

    /// <summary>Appends one record as a line; <see langword="false"/> when it could not be written.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="output"/> is null.</exception>
    /// <exception cref="ArgumentException">A required field is blank or negative, or the kind is unknown.</exception>
    public bool Append(ProducedOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);
        // Validation runs before any disk access, so a bad record throws instead of returning
        // false. A SizeBytes of zero passes; only negative sizes are refused.
        if (string.IsNullOrWhiteSpace(output.Path) || string.IsNullOrWhiteSpace(output.SourceJobId)
            || string.IsNullOrWhiteSpace(output.MimeType) || !OutputMediaTypes.IsKnown(output.MediaType) || output.SizeBytes < 0)
        {
            throw new ArgumentException("A produced-output record needs a file, a job, a MIME type and a known media type.", nameof(output));
        }

        try
        {
            // Runs on every append and does nothing when the folder already exists. This lets the
            // ledger appear lazily and be recreated if it is deleted.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false; // the ledger's folder cannot be made; the frame is on disk regardless
        }

        // The result is whatever the shared appender reports, so false means this record alone was
        // not written.
        return CrossProcessJsonLines.TryAppendLine(FilePath, ToJson(output));
    }

    /// <summary>The record's one line of its JSON file.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="output"/> is null.</exception>
    public static string ToJson(ProducedOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);
        // Uses the source-generated context, so the field names and shape match what ReadAll
        // parses.
        return System.Text.Json.JsonSerializer.Serialize(output, InfrastructureJsonContext.Default.ProducedOutput);
    }

    /// <summary>Every complete record in the file, in the order written; a torn tail is skipped silently.</summary>
    public IReadOnlyList<ProducedOutput> ReadAll()
    {
        var list = new List<ProducedOutput>();
        // Only complete lines arrive here, so a half-written final line from a crash never reaches
        // the parser.
        foreach (var line in CrossProcessJsonLines.EnumerateCompleteLines(FilePath))
        {
            try
            {
                var record = System.Text.Json.JsonSerializer.Deserialize(line, InfrastructureJsonContext.Default.ProducedOutput);
                // A line holding the JSON literal null deserializes to null and is dropped instead
                // of being added as an empty record.
                if (record is not null)
                {
                    list.Add(record);
                }
            }
            catch (System.Text.Json.JsonException)
            {
                // A line the generator's context does not round-trip is skipped, as a torn tail is.
            }
        }

        // Records come back in file order, which is append order; duplicates are kept as separate
        // entries.
        return list;
    }
}
