/*
 * Decides whether a download into a folder may start and returns a verdict with the numbers a
 * caller can show. Decide lets an empty need through at once. Otherwise it reads free space at the
 * nearest existing ancestor of the folder and returns NeedsSpace only when that space is known and
 * too small. Only after that does it read the connection cost, returning Go when the connection is
 * unmetered or the person agreed, and AskFirst otherwise.
 */
using Calletec.Infrastructure.Models;

namespace DradeDor.Sections.Settings;

/// <summary>
/// Whether a download may start, given the room on its drive and the cost of the
/// connection.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>
/// Nothing to fetch (<c>neededBytes</c> zero or less): <see cref="DownloadGateOutcome.Go"/>.
/// </description></item>
/// <item><description>
/// The drive is known to hold less than is needed: <see cref="DownloadGateOutcome.NeedsSpace"/>.
/// </description></item>
/// <item><description>
/// The connection is unmetered, or the person has agreed: <see cref="DownloadGateOutcome.Go"/>.
/// </description></item>
/// <item><description>
/// Otherwise: <see cref="DownloadGateOutcome.AskFirst"/>.
/// </description></item>
/// </list>
/// </remarks>
public sealed record DownloadGateVerdict(
    DownloadGateOutcome Outcome,
    long NeededBytes,
    long? FreeBytes = null,
    string? Drive = null,
    ConnectionCost Cost = ConnectionCost.Unknown);

/// <summary>The pure decision behind <see cref="DownloadGateVerdict"/>.</summary>
public static class DownloadGate
{
    /// <summary>Decides <paramref name="folder"/>'s fetch against <paramref name="neededBytes"/> and the connection's read.</summary>
    public static DownloadGateVerdict Decide(
        IFreeSpaceProbe freeSpace,
        IMeteredConnection metered,
        string folder,
        long neededBytes,
        bool goAhead)
    {
        ArgumentNullException.ThrowIfNull(freeSpace);
        ArgumentNullException.ThrowIfNull(metered);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);

        // Nothing to fetch never blocks.
        if (neededBytes <= 0)
        {
            // With nothing to fetch, the verdict carries a need of zero, whatever was asked.
            return new DownloadGateVerdict(DownloadGateOutcome.Go, 0);
        }

        string? existing = NearestExisting(folder);
        // When no ancestor exists, free space stays unknown, and unknown space never blocks.
        long? free = existing is null ? null : freeSpace.GetAvailableFreeBytes(existing);

        if (free is { } bytes && bytes < neededBytes)
        {
            // For example, needing 5 GB with 3 GB free gives NeedsSpace. The drive named is the
            // probe's volume root, or else the path root.
            string? drive = existing is null
                ? null
                : freeSpace.GetVolumeRoot(existing) ?? Path.GetPathRoot(existing);
            return new DownloadGateVerdict(
                DownloadGateOutcome.NeedsSpace,
                neededBytes,
                bytes,
                drive);
        }

        // The connection is read only once space has passed, and a space refusal carries the
        // default Unknown cost.
        ConnectionCost cost = metered.Read();
        if (cost == ConnectionCost.Unmetered || goAhead)
        {
            // Agreement also lets metered and unknown connections through.
            return new DownloadGateVerdict(DownloadGateOutcome.Go, neededBytes, free, Cost: cost);
        }

        return new DownloadGateVerdict(
            DownloadGateOutcome.AskFirst,
            neededBytes,
            free,
            Cost: cost);
    }

    /// <summary>
    /// The folder the fetch will fill, or its nearest existing ancestor: it is created on
    /// the way, so it sits on the same drive as whatever exists of it already.
    /// </summary>
    internal static string? NearestExisting(string folder)
    {
        string? existing = folder;
        // This walks upward until a folder exists. For example, missing /d/a/b and /d/a with
        // existing /d gives /d; a relative path can run out and return null.
        while (existing is not null && !Directory.Exists(existing))
        {
            existing = Path.GetDirectoryName(existing);
        }

        return existing;
    }
}
