/*
 * Builds the diagnostic journal's sentences about one store's life: created, kept, moved, deleted,
 * already gone, or not deleted. Every note names the volume through Required, so a note can never
 * be written for a blank ID. Causes and session-end texts pass through Cause, which turns a blank
 * value into "no reason was given". Cause also trims the text and strips trailing periods, so it
 * sits cleanly before the following semicolon or parenthesis. For example, a cause of "Timed out."
 * gives "could not be deleted: Timed out; it is listed …".
 */
using System.Globalization;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// The rented store's diagnostic-journal sentences: the storage's story from creation
/// through deletion, so a reader can tell deliberate removal from an unexplained
/// disappearance. Each names the volume; a failure adds the reason given, or says none
/// was given.
/// </summary>
/// <remarks>
/// Kept beside the mechanism they describe, deliberately: the cause text comes from
/// <c>RunPodException</c> in this assembly.
/// </remarks>
public static class RentedStoreJournalNotes
{
    /// <summary>The delete succeeded.</summary>
    public static string Deleted(string volumeId)
        => $"The store `{Required(volumeId)}` was deleted.";

    /// <summary>The account answers the delete with its 404 shape: the store is already gone, which is the ask's whole meaning.</summary>
    public static string AlreadyGone(string volumeId)
        => $"The store `{Required(volumeId)}` was already gone.";

    /// <summary>
    /// The delete failed; the store is listed on the screen and the next rented run's
    /// sweep deletes it.
    /// </summary>
    public static string NotDeleted(string volumeId, string cause)
        => $"The store `{Required(volumeId)}` could not be deleted: {Cause(cause)}; it is listed on the Cloud GPU screen and deleted before the next rented run.";

    /// <summary>The store stands for the render session instead of being deleted at this run's end.</summary>
    public static string StandsForTheSession(string volumeId)
        => $"The store `{Required(volumeId)}` stands for the render session and is deleted at the session's end.";

    /// <summary>The sweep's own sentence: no run and no render session owned the store.</summary>
    public static string Swept(string volumeId)
        => $"The sweep before this run deleted the store `{Required(volumeId)}`, which no run and no render session owned.";

    /// <summary>The session's end deleted the store the session stood for.</summary>
    public static string SessionEnded(string volumeId, string end)
        => $"The render session ended ({Cause(end)}) and the store `{Required(volumeId)}` was deleted.";

    /// <summary>The session's end met the account's 404 shape: the store was already gone.</summary>
    public static string SessionEndedAlreadyGone(string volumeId, string end)
        => $"The render session ended ({Cause(end)}) and the store `{Required(volumeId)}` was already gone.";

    /// <summary>
    /// The store stands for the render session, and this run ended without frames, so a
    /// reader does not take the surviving store for a leak.
    /// </summary>
    public static string StandsForTheSessionNoFrames(string volumeId)
        => $"The store `{Required(volumeId)}` stands for the render session; this run ended without frames, so the session's last frame is unchanged.";

    /// <summary>
    /// The session's end could not delete the store: it stands and the next rented run's sweep retries.
    /// </summary>
    public static string SessionEndedNotDeleted(string volumeId, string end, string cause)
        => $"The render session ended ({Cause(end)}) but the store `{Required(volumeId)}` could not be deleted: {Cause(cause)}; it is listed on the Cloud GPU screen and deleted before the next rented run.";

    /// <summary>
    /// Keep the model turned on: the store was told not to be deleted at this run's end.
    /// </summary>
    public static string StandsBecauseYouAsked(string volumeId)
        => $"The store `{Required(volumeId)}` stands because you asked (Keep the model on RunPod between runs); nothing was deleted.";

    /// <summary>
    /// The standing store stands, but the photographs this run sent to it could not be
    /// removed; the next run's end tries again.
    /// </summary>
    public static string PhotographsLeftOnTheStandingStore(string volumeId, string cause)
        => $"The photographs this run sent to the store `{Required(volumeId)}` could not be removed: {Cause(cause)}; the store stands because you asked, and the next run's end tries again.";

    /// <summary>
    /// The standing store was made: the model now stands between runs.
    /// </summary>
    public static string StandingStoreMade(string volumeId, int gigabytes, string dataCentre)
        => $"Keep the model on RunPod between runs was turned on: the store `{Required(volumeId)}` ({gigabytes.ToString(CultureInfo.InvariantCulture)} GB, {Cause(dataCentre)}) was made and stands until it is turned off.";

    /// <summary>
    /// Turned off, and the standing store was deleted.
    /// </summary>
    public static string StandingStoreDeleted(string volumeId)
        => $"Keep the model on RunPod between runs was turned off and the store `{Required(volumeId)}` was deleted.";

    /// <summary>
    /// Turned off, and the standing store was already gone.
    /// </summary>
    public static string StandingStoreAlreadyGone(string volumeId)
        => $"Keep the model on RunPod between runs was turned off and the store `{Required(volumeId)}` was already gone.";

    /// <summary>
    /// Turned off, but the delete failed: the listing shows the store and the sweep
    /// deletes it before the next run.
    /// </summary>
    public static string StandingStoreNotDeleted(string volumeId, string cause)
        => $"Keep the model on RunPod between runs was turned off but the store `{Required(volumeId)}` could not be deleted: {Cause(cause)}; it is listed on the Cloud GPU screen and deleted before the next rented run.";

    /// <summary>
    /// The model's store is moving: the new store was made, and the old one is deleted
    /// once the model has arrived on the new one.
    /// </summary>
    public static string StandingStoreMoving(
        string newVolumeId, string dataCentre, string oldVolumeId)
        => $"The store for the model is moving: `{Required(newVolumeId)}` ({Cause(dataCentre)}) was made, and `{Required(oldVolumeId)}` is deleted once the model has arrived on it.";

    /// <summary>
    /// The model arrived on the new store and the old one was deleted.
    /// </summary>
    public static string StandingStoreMoved(string oldVolumeId, string newVolumeId)
        => $"The model arrived on the store `{Required(newVolumeId)}` and the store `{Required(oldVolumeId)}` it left was deleted.";

    /// <summary>
    /// A blank or null volume ID throws ArgumentException from the note being built, and the caller
    /// gets no sentence.
    /// </summary>
    private static string Required(string volumeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(volumeId);
        // Trimming lets an ID with stray spaces still sit tight inside the backticks.
        return volumeId.Trim();
    }

    /// <summary>The account's reason, or a usable fallback when it gave none.</summary>
    private static string Cause(string? cause)
        => string.IsNullOrWhiteSpace(cause) ? "no reason was given" : cause.Trim().TrimEnd('.');
}
