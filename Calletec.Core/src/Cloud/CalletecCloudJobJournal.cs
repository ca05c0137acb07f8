/*
 * Names the job kinds and how long a started job is believed to still be running, and keeps the
 * records that journal each started job. The extensions answer two questions against that journal.
 * Which job of a kind is still current? Which likeness does a journalled job belong to? For the
 * second, the id stamped at start wins, and failing that the destination folder names are matched
 * against a catalogue of likeness ids. The start request carries its inputs inline, along with the
 * placement, training lane and upload acceptance that go with the job.
 */
using System.Text.Json;

namespace Calletec.Core.Cloud;

/// <summary>
/// Kind words are compared ordinally, so they must match case exactly.
/// </summary>
public static class CalletecCloudJobJournalKinds
{
    /// <summary>
    /// Render has no special window in BelievedFor, so a render is believed for six hours.
    /// </summary>
    public const string Render = "render";

    /// <summary>
    /// How long the desktop keeps believing a job is on the go before assuming it has been
    /// forgotten and turning its own state off. A training pipeline is believed for a day;
    /// every other kind for six hours.
    /// </summary>
    public static TimeSpan BelievedFor(string kind) =>
        string.Equals(kind, "train-pipeline", StringComparison.Ordinal)
            ? TimeSpan.FromHours(24)
            : TimeSpan.FromHours(6);
}

/// <summary>
/// Destination, Filing and LikenessId are optional. Entries without a LikenessId can still be
/// placed through their Destination in LikenessIdOf.
/// </summary>
public sealed record CalletecCloudJournalEntry(string JobId, string Kind, DateTimeOffset StartedAt, string? Destination = null, CalletecCloudRenderFiling? Filing = null, string? LikenessId = null);

public sealed record CalletecCloudPendingStart(string Start, string Key, DateTimeOffset SentAt);

/// <summary>
/// Both lookups are null-tolerant on the side they document. NewestInFlight accepts a null journal,
/// and LikenessIdOf only needs a catalogue when the entry has no stamped id.
/// </summary>
public static class CalletecCloudJobJournalExtensions
{
    /// <summary>
    /// The newest job the journal says has not landed in the given kind — the one the status
    /// screen picks, and the one every job's start announces itself as the moment it is sent,
    /// before the service has been asked: a job the desktop is already waiting on is already
    /// current, for onlookers and for the flag alike. Callable on a null journal.
    /// </summary>
    public static CalletecCloudJournalEntry? NewestInFlight(this ICalletecCloudJobJournal? journal, string kind) =>
        journal?.InFlight.LastOrDefault(e => string.Equals(e.Kind, kind, StringComparison.Ordinal));

    /// <summary>
    /// The likeness a journalled job belongs to: the id its start stamped, or else the one
    /// read from its destination folder against the given catalogue.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="likenessIds"/> is <c>null</c> and <paramref name="entry"/> carries no likeness id to fall back to.</exception>
    public static string? LikenessIdOf(this CalletecCloudJournalEntry entry, IEnumerable<string>? likenessIds)
    {
        // A null entry fails here, before either path is tried.
        ArgumentNullException.ThrowIfNull(entry);

        // What the start request stamped: trustworthy even where no catalogue
        // is in hand. Older journal entries fall back to the directory-name read below.
        if (string.IsNullOrWhiteSpace(entry.LikenessId))
        {
            // The fallback requires a catalogue. With a null likenessIds it throws even when
            // Destination is empty, because that check runs first.
            return LikenessIdInFolder(entry.Destination, likenessIds);
        }
        // A stamped id is returned as stored, without checking it against any catalogue.
        return entry.LikenessId;
    }

    /// <summary>
    /// Returns the catalogue's own spelling of the id, not the folder's. It returns null when the
    /// folder is null, blank, or no level of it matches.
    /// </summary>
    public static string? LikenessIdInFolder(string? folder, IEnumerable<string>? likenessIds)
    {
        // The catalogue is checked before the folder, so a null catalogue throws even for a blank
        // folder.
        ArgumentNullException.ThrowIfNull(likenessIds);

        if (string.IsNullOrWhiteSpace(folder))
        {
            // No folder means nothing to match, so there is no likeness.
            return null;
        }
        // Blank ids are dropped here. Otherwise "-" plus an empty id would match any folder whose
        // name ends in '-', and an empty id would match an empty name.
        var known = likenessIds.Where(static id => !string.IsNullOrWhiteSpace(id)).ToArray();
        // Walk up, not just the folder itself: picture_batch_001 is a child of the likeness
        // folder whose name carries the code, and the materials come down from the subject
        // folder one level higher still. A walk that stopped at any one level would read
        // those results as somebody's else.
        for (var current = folder.TrimEnd('/', '\\'); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            // The trailing separators were trimmed before the walk began, because GetFileName of
            // "a/b/" is empty and would skip the deepest folder. The walk ends at the root, where
            // GetDirectoryName gives null, or at the top of a relative path, where it gives an
            // empty string.
            var name = Path.GetFileName(current);
            // A folder matches when its name is the code itself or ends with '-' and the
            // code, so the match is always made whole at the '-'.
            foreach (var id in known)
            {
                // Worked example: the folder "x/anna-K7/picture_batch_001/" with catalogue ["k7"]
                // is trimmed, so "picture_batch_001" fails. The parent name "anna-K7" then ends
                // with "-k7" ignoring case, and "k7" is returned. A name like "annaK7" never
                // matches.
                if (string.Equals(name, id, StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith("-" + id, StringComparison.OrdinalIgnoreCase))
                {
                    // The deepest matching level wins. Within one level, the first matching id in
                    // catalogue order is returned.
                    return id;
                }
            }
        }

        return null;
    }
}

/// <summary>
/// Starts a Calletec Cloud job — a render, a training run — with its inputs inline.
/// </summary>
public sealed class CalletecCloudJobStartRequest
{
    /// <summary>What to start — <see cref="CalletecCloudJobJournalKinds.Render"/> today. Rides on every record the job writes.</summary>
    public required string Kind { get; init; }

    /// <summary>The price card to reserve against; the service default when absent.</summary>
    public string? TierId { get; init; }

    /// <summary>The job's own inline contract — for a render: prompt, likeness_id, long_side, and the records that make one filable.</summary>
    public JsonElement? Input { get; init; }

    /// <summary>The placement the madam dialled, when she dialled one. <c>null</c> means she expressed no <i>current</i> preference: the start then rests on what her North Star says, or, with no North Star, on the standing Europe-first default — exactly as a pre-placement desktop started.</summary>
    public CalletecCloudPlacement? Placement { get; init; }

    /// <summary>
    /// Turns the server's job id into the result handles it stamps into every record the job
    /// writes. Mandatory when the start awaits delivery — the desktop cannot stamp a job id it
    /// learns only after a request it has already sent — whatever the kind.
    /// </summary>
    public object? ArtifactsFor { get; init; }

    /// <summary>How likenesses train — <see cref="CalletecCloudTrainLanes.Acceleration"/> (the default, the charged path) or <see cref="CalletecCloudTrainLanes.XformersCohort"/>. Rides as <c>train_lane</c> when set; ignored by non-training kinds.</summary>
    public CalletecCloudTrainLane? Lane { get; init; }

    /// <summary>
    /// The owner vouching for human-likeness stock of the likeness her run will train on.
    /// Training of a human likeness is refused at the gate without a current vouch; typed
    /// consent at her own desktop is the one path that mints it. Rides as
    /// <c>upload_acceptance</c> when set; ignored by every other job.
    /// </summary>
    public CalletecCloudUploadAcceptance? UploadAcceptance { get; init; }
}
