/*
 * Persists the model-choice state in one directory as three files: state.json holding the choices
 * and installed recipes, and the catalogue body and its signature kept verbatim beside it. Load
 * and TryReadAgain follow the same path: read the state bytes with short retries, parse them into
 * a record whose catalogue is null, then attach the catalogue only when both of its files read.
 * Only Load sets the read-only flag, so Save on a store that was never loaded always writes.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Calletec.Core.ModelChoice;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Models;

namespace Calletec.Infrastructure.ModelChoice;

/// <summary>
/// Reads and writes <see cref="ModelChoiceState"/> as JSON in one directory. The signed
/// catalogue is kept as the exact bytes that were signed: re-serialising it here would make
/// a signature that names those bytes worthless, and would throw away whatever an older
/// Calletec does not recognise.
/// </summary>
public interface IModelChoiceStateStore
{
    /// <summary>Everything the service knows; an empty state when nothing is there.</summary>
    ModelChoiceState Load();

    void Save(ModelChoiceState state);

    /// <summary>
    /// Tries once more to read whatever an unreadable store now holds, adopting it when it
    /// is readable — see <see cref="JsonModelChoiceStateStore.Load"/>. A store may always
    /// refuse: the interface's other implementations keep their behaviour.
    /// </summary>
    bool TryReadAgain([NotNullWhen(true)] out ModelChoiceState? state)
    {
        // The default body is for implementations that keep no such flag: it reports nothing read
        // and leaves the out value null.
        state = null;
        return false;
    }
}

/// <summary>
/// Stores the state with the project's single writer, so an interrupted save never leaves a
/// half-written file where a good one used to be.
/// </summary>
public sealed class JsonModelChoiceStateStore : IModelChoiceStateStore
{
    private const string StateFileName = "state.json";

    // A read can lose to the writer for a few milliseconds; a few re-reads settle it without
    // anyone having to notice. State files are tiny, so this is never a long wait.
    private const int ReadAttempts = 3;

    private readonly string _directory;

    // Set once the state file could not be read: the store is then deliberately read-only,
    // so a save does not overwrite state nobody could read. Writing is allowed again only
    // once the state reads again (TryReadAgain).
    private bool _stateUnreadable;

    public JsonModelChoiceStateStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _directory = directory;
    }

    private string StatePath => Path.Combine(_directory, StateFileName);

    private string CataloguePath => Path.Combine(_directory, "catalogue.json");

    private string SignaturePath => Path.Combine(_directory, "catalogue.json.sig");

    public ModelChoiceState Load()
    {
        byte[]? bytes;
        try
        {
            bytes = ReadOrNull(StatePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // State nobody could read is not a recommendation or a cleared rollback memory;
            // save nothing over it.
            _stateUnreadable = true;
            return ModelChoiceState.Empty;
        }
        // A missing file or directory is a fresh install, not a failure, so the flag stays clear
        // and saves are allowed.
        if (bytes is null)
            return ModelChoiceState.Empty;

        ModelChoiceState? state;
        try
        {
            // A parse failure also returns an empty state but, unlike a failed read, does not set
            // the flag, so the next Save writes over the unparseable file.
            state = Parse(bytes);
        }
        catch (Exception exception) when (exception is JsonException or ModelCatalogueFormatException or InvalidOperationException or FormatException)
        {
            state = null;
        }
        if (state is null)
            return ModelChoiceState.Empty;

        // The catalogue is all or nothing: a body without its signature, or the reverse, yields no
        // catalogue, and either file being unreadable counts as absent.
        var body = ReadCatalogueFileOrNull(CataloguePath);
        var signature = ReadCatalogueFileOrNull(SignaturePath);
        return state with
        {
            Catalogue = body is not null && signature is not null ? new SignedCatalogue(body, signature) : null,
        };
    }

    /// <summary>
    /// Reads the whole store once more, for when a save found one unreadable. When the state
    /// file reads again it is adopted, with the catalogue if both catalogue files read, and
    /// the store accepts saves again.
    /// </summary>
    public bool TryReadAgain([NotNullWhen(true)] out ModelChoiceState? state)
    {
        state = null;
        byte[]? bytes;
        try
        {
            bytes = ReadOrNull(StatePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        ModelChoiceState? read;
        try
        {
            read = bytes is null ? null : Parse(bytes);
        }
        catch (Exception exception) when (exception is JsonException or ModelCatalogueFormatException or InvalidOperationException or FormatException)
        {
            read = null;
        }
        if (read is null)
            return false;

        var body = ReadCatalogueFileOrNull(CataloguePath);
        var signature = ReadCatalogueFileOrNull(SignaturePath);
        state = read with
        {
            Catalogue = body is not null && signature is not null ? new SignedCatalogue(body, signature) : null,
        };
        // Only a successful parse clears the flag; a state file that is now missing returns false
        // above and leaves the store read-only.
        _stateUnreadable = false;
        return true;
    }

    public void Save(ModelChoiceState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (_stateUnreadable)
            return;
        // The catalogue files go first and the state last, each replaced on its own. When the
        // state carries no catalogue, the existing catalogue files are left untouched, so the next
        // Load still finds them.
        Directory.CreateDirectory(_directory);
        if (state.Catalogue is { } catalogue)
        {
            AtomicTextFile.Replace(CataloguePath, catalogue.Body);
            AtomicTextFile.Replace(SignaturePath, catalogue.Signature);
        }
        AtomicTextFile.Replace(StatePath, Write(state));
    }

    /// <summary>
    /// One file's bytes, or null if it does not exist. A concurrent writer replacing a file
    /// can briefly lock a reader out on Windows, so the read is retried a few times. A file
    /// that stays locked throws, to be read next time — a store nobody could read must not
    /// look untouched.
    /// </summary>
    private static byte[]? ReadOrNull(string path)
    {
        // Example: a locked file sleeps 50 ms after the first attempt and 100 ms after the second,
        // and the third IOException propagates. FileNotFoundException and
        // DirectoryNotFoundException are IOExceptions too, which is why they must be caught before
        // the retry filter.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch (IOException) when (attempt < ReadAttempts)
            {
                Thread.Sleep(50 * attempt);
            }
        }
    }

    /// <summary>
    /// One catalogue file's bytes, or null when there is none. Unlike the state file, a
    /// catalogue file the store cannot read at all is passed as "not provided".
    /// </summary>
    private static byte[]? ReadCatalogueFileOrNull(string path)
    {
        try
        {
            return ReadOrNull(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static ModelChoiceState? Parse(byte[] utf8)
    {
        using var document = JsonDocument.Parse(utf8);
        var root = document.RootElement;
        // All four keys are required; a root that is not an object, or lacks any of them, is
        // treated as no state rather than filled with defaults.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("active", out var active) ||
            !root.TryGetProperty("installed", out var installed) ||
            !root.TryGetProperty("optedIn", out var optedIn) ||
            !root.TryGetProperty("highestSequence", out var sequence))
            return null;

        var chosen = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in active.EnumerateObject())
            chosen[property.Name] = property.Value.GetString() ?? throw new FormatException("an active key is null");

        var recipes = new List<ModelRecipe>();
        foreach (var element in installed.EnumerateArray())
            recipes.Add(ModelCatalogueJson.ReadRecipe(element));

        // Recipes removed on purpose, so they are not offered back; a state file written
        // before the marker existed simply has none.
        var undeleted = new List<ModelRecipe>();
        if (root.TryGetProperty("undeleted", out var marked))
            foreach (var element in marked.EnumerateArray())
                undeleted.Add(ModelCatalogueJson.ReadRecipe(element));

        // GetBoolean and GetInt64 throw InvalidOperationException on the wrong JSON kind and
        // FormatException on a number out of range; both are in the callers' catch lists.
        return new ModelChoiceState(optedIn.GetBoolean(), sequence.GetInt64(), chosen, recipes, Catalogue: null)
        {
            Undeleted = undeleted,
        };
    }

    private static byte[] Write(ModelChoiceState state)
    {
        var buffer = new ArrayBufferWriter<byte>();
        // Disposing the writer at the end of this block flushes it, so the buffer is complete when
        // it is copied out below.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteBoolean("optedIn", state.OptedIn);
            writer.WriteNumber("highestSequence", state.HighestSequence);
            writer.WriteStartObject("active");
            // Ordered, so two writes of the same state are the same bytes.
            foreach (var (family, key) in state.Active.OrderBy(p => p.Key, StringComparer.Ordinal))
                writer.WriteString(family, key);
            writer.WriteEndObject();
            writer.WriteStartArray("installed");
            // Installed recipes keep their list order, unlike the sorted active map.
            foreach (var recipe in state.Installed)
                ModelCatalogueJson.WriteRecipe(writer, recipe);
            writer.WriteEndArray();
            // Left out when empty, matching Parse, which treats a missing array as none.
            if (state.Undeleted.Count > 0)
            {
                writer.WriteStartArray("undeleted");
                foreach (var recipe in state.Undeleted)
                    ModelCatalogueJson.WriteRecipe(writer, recipe);
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
        return buffer.WrittenSpan.ToArray();
    }
}
