/*
 * Persists the operator's compute intent as a small versioned JSON envelope, read lazily on the
 * first use of Current or Save and then cached in memory. Save atomically replaces the file,
 * updates the cache and raises Changed. A file with a newer format version or an unrecognised
 * intent is marked foreign. It then reads as Unanswered, and Save leaves it untouched.
 */
using System.Text.Json.Serialization;
using DradeDor.Serialization;
using Calletec.Infrastructure.Journal;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>The operator's answer to "do you have a local GPU for training?" — the envelope shape,
/// beside the destination choice (<c>&lt;root&gt;/setup/compute-intent.json</c>).</summary>
/// <remarks>
/// This layer carries only the DECISION. Whether base weights are then staged rides through
/// <see cref="ComputeIntentModelPresence"/> back into the shell's compose-versus-offer choice.
/// </remarks>
public sealed class JsonComputeIntentStore : IComputeIntentStore
{
    private static readonly System.Text.Json.JsonSerializerOptions Options = AppJson.Options;
    private const string FileName = "compute-intent.json";

    /// <summary>The envelope's vocabulary revision. A missing version reads as 0 and is treated
    /// as 1; a newer version marks the file as foreign and is not overwritten.</summary>
    internal const int CurrentFormatVersion = 1;

    /// <summary>
    /// When formatVersion is absent from the JSON, the parameter default of 0 applies, and Parse
    /// treats 0 as version 1.
    /// </summary>
    internal sealed record PersistedIntent(
        [property: JsonPropertyName("intent")] string Intent,
        [property: JsonPropertyName("formatVersion")] int FormatVersion = 0);

    private readonly IAppDataPaths _paths;
    private ComputeIntent _current;
    private bool _loaded;
    private bool _foreign;

    public JsonComputeIntentStore(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
    }

    public ComputeIntent Current
    {
        get
        {
            EnsureLoaded();
            return _current;
        }
    }

    public event EventHandler? Changed;

    /// <summary>Writes only the compute-intent envelope.</summary>
    public void Save(ComputeIntent intent)
    {
        EnsureLoaded();
        // A foreign file is never overwritten. The call returns without updating Current or
        // raising Changed, so the answer stays Unanswered.
        if (_foreign)
        {
            return;
        }

        AtomicTextFile.Replace(FilePath(), AppJson.SerializeOptions(
            new PersistedIntent(intent.ToString(), CurrentFormatVersion), Options));
        _current = intent;
        _foreign = false;
        _loaded = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        var read = AtomicTextFile.TryRead(FilePath());
        if (read.Outcome is not RecordReadOutcome.Read)
        {
            _current = ComputeIntent.Unanswered;
            _foreign = false;
            // A missing file counts as loaded, so it is not looked for again. An unreadable file
            // leaves _loaded false, so the next Current or Save tries the read again.
            _loaded = read.Outcome is not RecordReadOutcome.Failed;
            return;
        }

        var (intent, foreign) = Parse(read.Text!);
        _current = intent;
        _foreign = foreign;
        _loaded = true;
    }

    private static (ComputeIntent Intent, bool Foreign) Parse(string text)
    {
        try
        {
            var parsed = AppJson.DeserializeOptions<PersistedIntent>(text, Options);
            if (parsed is null)
            {
                return (ComputeIntent.Unanswered, false);
            }

            // Example: {"intent":"RentedGpu"} with no formatVersion reads 0, becomes 1 and is
            // accepted. A formatVersion of 2 exceeds CurrentFormatVersion and marks the file
            // foreign.
            var version = parsed.FormatVersion == 0 ? 1 : parsed.FormatVersion;
            if (version > CurrentFormatVersion)
            {
                return (ComputeIntent.Unanswered, true);
            }

            // TryParse accepts names in any case, such as "rentedgpu", and also numeric strings.
            // IsDefined rejects numbers that match no member.
            if (Enum.TryParse<ComputeIntent>(parsed.Intent, ignoreCase: true, out var intent)
                && Enum.IsDefined(intent))
            {
                return (intent, false);
            }

            // A null or empty intent reads as unanswered and may be overwritten. Any other
            // unrecognised value is foreign and kept.
            return string.IsNullOrEmpty(parsed.Intent)
                ? (ComputeIntent.Unanswered, false)
                : (ComputeIntent.Unanswered, true);
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON is not treated as foreign, so the next Save replaces it.
            return (ComputeIntent.Unanswered, false);
        }
    }

    private string FilePath() => Path.Combine(_paths.Root, "setup", FileName);
}
