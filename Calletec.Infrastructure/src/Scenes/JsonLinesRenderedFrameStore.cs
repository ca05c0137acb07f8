/*
 * The rendered-frame log: one RenderedFrameRecord per line in outputs/rendered-frames.jsonl under
 * the app data root. ReadFrom skips the lines a reader has already seen and hands back the
 * records after them with the count of complete lines now seen, so the reader can keep its own
 * watermark. A torn last line and a line that does not parse are passed over but still counted.
 * The worker appends a record for each frame it renders.
 */
using Calletec.Core.Rendering;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Serialization;
using Calletec.Infrastructure.Storage;

namespace Calletec.Infrastructure.Scenes;

public sealed class JsonLinesRenderedFrameStore
{
    public const string FileName = "rendered-frames.jsonl";

    public JsonLinesRenderedFrameStore(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        FilePath = Path.Combine(paths.Root, "outputs", FileName);
    }

    public string FilePath { get; }

    /// <summary>Appends one record as a line; false when it could not be written.</summary>
    public bool Append(RenderedFrameRecord record) =>
        CrossProcessJsonLines.TryAppendLine(FilePath, System.Text.Json.JsonSerializer.Serialize(record, InfrastructureJsonContext.Default.RenderedFrameRecord));

    public RenderedFrameBatch ReadFrom(int linesAlreadySeen)
    {
        var records = new List<RenderedFrameRecord>();
        var seen = 0;
        foreach (var line in CrossProcessJsonLines.EnumerateCompleteLines(FilePath))
        {
            seen++;
            if (seen <= linesAlreadySeen)
                continue;
            try
            {
                if (System.Text.Json.JsonSerializer.Deserialize(line, InfrastructureJsonContext.Default.RenderedFrameRecord) is { } record)
                    records.Add(record);
            }
            catch (System.Text.Json.JsonException)
            {
                // Counted as seen; a line that does not parse never will.
            }
        }

        return new RenderedFrameBatch(records, Math.Max(seen, 0));
    }
}

/// <summary>The records after a watermark and the number of complete lines the log now holds.</summary>
public sealed record RenderedFrameBatch(IReadOnlyList<RenderedFrameRecord> Records, int LinesSeen);
