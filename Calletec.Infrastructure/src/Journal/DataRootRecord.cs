/*
 * The record in the profile folder that says where the work folder is: its root, where models are
 * kept when not under the root, the root used before, where the runtime is kept, whether models
 * were kept across a change of root, and whether Calletec made the root itself.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calletec.Infrastructure.Journal;

public sealed record DataRootRecord(
    string Root,
    string? Models = null,
    string? Previous = null,
    string? Runtime = null,
    bool? ModelsKept = null,
    bool? MadeByCalletec = null)
{
    public const string FileName = "data-root.json";

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    /// <summary>Where the record lives in a profile folder.</summary>
    public static string PathIn(string profileRoot) => Path.Combine(profileRoot, "settings", FileName);

    /// <summary>The record in <paramref name="profileRoot"/>, or null when there is none; a damaged record throws.</summary>
    public static DataRootRecord? Read(string profileRoot)
    {
        var read = AtomicTextFile.TryRead(PathIn(profileRoot));
        return read.Outcome switch
        {
            RecordReadOutcome.Absent => null,
            RecordReadOutcome.Read => Parse(read.Text!),
            _ => throw new IOException($"The data-root record in {profileRoot} could not be read."),
        };
    }

    /// <summary>Reads a record's text; a text without a root is refused.</summary>
    public static DataRootRecord Parse(string text)
    {
        var record = JsonSerializer.Deserialize<DataRootRecord>(text, Options)
            ?? throw new JsonException("The data-root record is empty.");
        return string.IsNullOrWhiteSpace(record.Root)
            ? throw new JsonException("The data-root record names no root.")
            : record;
    }

    public string ToJson() => JsonSerializer.Serialize(this, Options);
}
