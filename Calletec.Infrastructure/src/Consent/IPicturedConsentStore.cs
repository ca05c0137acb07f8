/*
 * Declares the contract for a consent store, along with the helpers and on-disk types that the
 * file-backed store shares. Members with default bodies let a store implement only Find, List,
 * Save, Withdraw and Move. By default, TryFind always claims the records were readable, Retire and
 * Remove throw NotSupportedException, and Changed has an accessor pair that keeps no listener.
 * Stores that raise Changed pass their delegate to PicturedConsentChange.Tell once a change lands.
 * PicturedConsentFile and PersistedPicturedConsent are the JSON shape, and
 * PicturedConsentNotSavedException carries why a write was refused or failed and which file it
 * concerned.
 */
namespace Calletec.Infrastructure.Consent;

using Calletec.Core.Consent;

/// <summary>
/// The local record of which pictured sets their owner has agreed may be trained, and the
/// withdrawal of that agreement.
/// </summary>
public interface IPicturedConsentStore
{
    PicturedConsentRecord? Find(string likenessId);

    /// <summary>
    /// Find, with whether the records could be read at all — the default cannot tell an
    /// unreadable file's nothing from a record that is not there.
    /// </summary>
    public bool TryFind(string likenessId, out PicturedConsentRecord? record)
    {
        // The default has only Find to go on, so it returns true even when the null came from
        // records that could not be read; a store that can tell the two apart overrides this.
        record = Find(likenessId);

        return true;
    }

    IReadOnlyList<PicturedConsentRecord> List();

    /// <summary>
    /// Record the agreement. A person records it more than once, and only the latest stands.
    /// </summary>
    void Save(PicturedConsentRecord record);

    /// <summary>
    /// Record that the agreement has been taken back, from this moment. Returns the record that
    /// now stands, or null when there was none to take back.
    /// </summary>
    PicturedConsentRecord? Withdraw(string likenessId, DateTimeOffset at);

    /// <summary>
    /// Record that the trained model was removed from where it lived, from this moment, without
    /// taking the agreement back. Returns the record that now stands, or null when there was
    /// none to stamp.
    /// </summary>
    public PicturedConsentRecord? Retire(string likenessId, DateTimeOffset at)
        => throw new NotSupportedException("This consent store does not record retirements.");

    /// <summary>
    /// Drops the record. Returns whether there was one to drop.
    /// </summary>
    public bool Remove(string likenessId)
        => throw new NotSupportedException("This consent store does not remove records.");

    /// <summary>
    /// A change to the records landed.
    /// </summary>
    event EventHandler Changed
    {
        // Adding to this default event keeps nothing, so a listener on a store that does not
        // declare its own Changed is never called.
        add
        {
        }

        remove
        {
        }
    }

    /// <param name="fromLikenessId">The name the record stands under now.</param>
    /// <param name="toLikenessId">The name it is to stand under, replacing any record already there.</param>
    /// <returns>
    /// The record that now stands under <paramref name="toLikenessId"/>, or null when there was
    /// nothing under <paramref name="fromLikenessId"/> to speak of.
    /// </returns>
    PicturedConsentRecord? Move(string fromLikenessId, string toLikenessId);
}

/// <summary>
/// Raising a store's change to its listeners one at a time, so a listener that fails does not
/// keep the ones after it from hearing of the change.
/// </summary>
internal static class PicturedConsentChange
{
    public static void Tell(EventHandler? changed, object store)
    {
        if (changed is null)
        {
            return;
        }

        // GetInvocationList takes a snapshot of the listeners, so each one is called inside its
        // own try, and a throw from the second of three still lets the third run.
        foreach (var listener in changed.GetInvocationList().Cast<EventHandler>())
        {
            try
            {
                listener(store, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                // Only the exception's type name and message are traced; the exception is not
                // rethrown, so the caller that made the change never sees it.
                System.Diagnostics.Trace.TraceWarning(
                    "pictured consent: a listener of a change that landed failed: {0}: {1}",
                    exception.GetType().Name,
                    exception.Message);
            }
        }
    }
}

/// <summary>
/// Thrown when the records were not written, with Reason saying whether the file could not be read,
/// was of a newer format or could not be written.
/// </summary>
public sealed class PicturedConsentNotSavedException : IOException
{
    public PicturedConsentNotSavedException()
    {
    }

    public PicturedConsentNotSavedException(string message)
        : base(message)
    {
    }

    public PicturedConsentNotSavedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// Both properties are required, so every construction must set them in an object initializer
    /// whichever constructor it uses.
    /// </summary>
    public required PicturedConsentNotSavedReason Reason { get; init; }

    public required string FilePath { get; init; }
}

/// <summary>
/// Kept beside the whole implementation rather than in a file of its own: it is
/// FilePicturedConsentStore's shape on disk, and the two travel together.
/// </summary>
public sealed class PicturedConsentFile
{
    /// <summary>
    /// Compared with FilePicturedConsentStore.FormatVersion on load; a file written without this
    /// property reads as 0 and counts as older.
    /// </summary>
    public int FormatVersion { get; set; }

    public List<PersistedPicturedConsent> Records { get; set; } = new();

    /// <summary>
    /// Keeps top-level properties this build does not know, so a file that is loaded and then
    /// rewritten carries them back out unchanged.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Unknown { get; set; }
}

public sealed class PersistedPicturedConsent
{
    /// <summary>
    /// Empty when the property is absent; FilePicturedConsentStore's Records skips rows whose id or
    /// wording version is blank.
    /// </summary>
    public string LikenessId { get; set; } = string.Empty;

    public string PersonPictured { get; set; } = string.Empty;

    public string ModelName { get; set; } = string.Empty;

    public string WordingVersion { get; set; } = string.Empty;

    public List<string> BoxesTicked { get; set; } = new();

    public DateTimeOffset RecordedAtUtc { get; set; }

    public PicturedTrainingPlace TrainedAt { get; set; }

    /// <summary>
    /// A null stamp is left out of the JSON entirely rather than written as null, and a missing
    /// property reads back as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? WithdrawnAtUtc { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? RetiredAtUtc { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? DraftLikenessId { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? VoiceScopeGivenAtUtc { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? VoiceWordingVersion { get; set; }

    /// <summary>
    /// False is the default and is not written, so only records awaiting a start carry the
    /// property.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool AwaitsStart { get; set; }

    /// <summary>
    /// A record may carry values a later build wrote and this one does not know of; they belong to
    /// the person's agreement too, so they are preserved rather than thrown away when the record is
    /// rewritten.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Unknown { get; set; }
}
