/*
 * Decides, from the names and write times of the folders under the training folder, which run a
 * new launch should continue and whether a run has ended. ScopeOf and Classify parse folder names:
 * an epoch-tagged state folder maps to a scope, which is either the base name or the base name
 * joined by an underscore to a minted stamp, while a bare or segment-final-tagged state folder
 * marks a final. IsFinished compares a scope's newest usable final with its newest state folder.
 * NewestRunScope picks the most recently written scope that IsFinished does not call ended.
 */
using System.Globalization;

namespace Calletec.Core.Training;

/// <summary>
/// Names, scans and classifies the on-disk state of a run.
/// </summary>
/// <remarks>
/// This is the one place that decides what a run's name means and which state
/// folder belongs to which run, so every caller reads the same rule.
/// </remarks>
public static class TrainingStateLocator
{
    /// <summary>
    /// Every trainer's state folders end in this. Kept next to the rule so the
    /// matching agrees with the trainer about what a state folder is.
    /// </summary>
    private const string StateSuffix = "-state";

    /// <summary>
    /// The separator between a run's name and the segment number inside it.
    /// </summary>
    public const string SegmentInfix = "-r";

    /// <summary>
    /// The name a segment of a resumable run is tagged with: the run's name,
    /// <see cref="SegmentInfix"/>, then the number of epochs completed so far.
    /// </summary>
    public static string SegmentOutputName(string outputName, int completedEpochs)
    {
        ArgumentException.ThrowIfNullOrEmpty(outputName);
        ArgumentOutOfRangeException.ThrowIfNegative(completedEpochs);

        // Example: ("portrait", 12) gives "portrait-r12". A negative epoch count throws before any
        // name is built.
        return string.Create(CultureInfo.InvariantCulture,
            $"{outputName}{SegmentInfix}{completedEpochs}");
    }

    /// <summary>
    /// Finds the most recent state folder a run left behind by tagging its epoch.
    /// </summary>
    /// <returns>
    /// The folder name and which epoch it holds, or null when nothing under that
    /// name carries an epoch.
    /// </returns>
    public static ResumeStateMatch? NewestEpochState(
        IEnumerable<string> directoryNames, string outputName)
    {
        ArgumentNullException.ThrowIfNull(directoryNames);
        ArgumentException.ThrowIfNullOrEmpty(outputName);

        var prefix = outputName + "-";
        ResumeStateMatch? newest = null;

        foreach (string name in directoryNames)
        {
            // The length check keeps the prefix and suffix from overlapping. For "ann", the name
            // "ann-state" has 9 characters, fewer than 4 + 6, and slicing it as [4..^6] would
            // throw.
            if (name is null || name.Length < prefix.Length + StateSuffix.Length)
                continue;
            if (!name.StartsWith(prefix, StringComparison.Ordinal)
                || !name.EndsWith(StateSuffix, StringComparison.Ordinal))
                continue;

            var tag = name[prefix.Length..^StateSuffix.Length];
            if (!TrainingSegmentName.TryReadEpoch(tag.AsSpan(), out var epoch))
                continue;

            // More epochs wins. On a tie a tagged folder beats the bare name.
            if (newest is null || epoch > newest.CompletedEpochs
                                || (epoch == newest.CompletedEpochs
                                    && TrainingSegmentName.IsSegmentForm(tag.AsSpan())))
                newest = new ResumeStateMatch(name, epoch);
        }

        // On equal epochs a tagged folder replaces whatever is held, even another tagged one. An
        // untagged folder never replaces anything. So among equally tagged ties the last listed
        // wins, and among untagged ties the first listed wins.
        return newest;
    }

    /// <summary>
    /// The unfinished scope a new run of this name continues, or null when every
    /// scope under the name has ended (or none exists).
    /// </summary>
    /// <param name="directories">
    /// The directories directly under the training folder.
    /// </param>
    /// <param name="baseOutputName">
    /// The name of the run this app launches. Only directories of this scope are
    /// considered.
    /// </param>
    /// <param name="hasWholeFinal">
    /// Given a directory name without its state suffix, whether a usable whole
    /// final exists for it. Leave null when the caller cannot check.
    /// </param>
    /// <remarks>
    /// Of the unfinished scopes, the one with the most recently written directory
    /// wins; equal times are settled by ordinal order of the scope names.
    /// </remarks>
    public static string? NewestRunScope(
        IEnumerable<TrainingStateDirectory> directories, string baseOutputName,
        Func<string, bool>? hasWholeFinal = null)
    {
        ArgumentNullException.ThrowIfNull(directories);
        ArgumentException.ThrowIfNullOrEmpty(baseOutputName);

        string? newest = null;
        var newestAt = default(DateTimeOffset);
        // Each scope's verdict is decided once per scan instead of once per
        // directory on it.
        var finishedByScope = new Dictionary<string, bool>(StringComparer.Ordinal);

        // Materialized once because IsFinished walks the whole list again for every new scope, and
        // a one-shot sequence would be empty on the second pass.
        var listed = directories.ToArray();
        foreach (var dir in listed)
        {
            if (dir is null)
                continue;
            // Only epoch-tagged state folders yield a scope here, so final folders never decide
            // which scope is newest.
            var scope = ScopeOf(dir.Name, baseOutputName);
            if (scope is null)
                continue;

            if (!finishedByScope.TryGetValue(scope, out var finished))
            {
                // A scope that has ended is no run to continue.
                finished = IsFinished(listed, scope, hasWholeFinal);
                finishedByScope[scope] = finished;
            }
            if (finished)
                continue;

            if (newest is null
                || dir.LastWriteUtc > newestAt
                || (dir.LastWriteUtc == newestAt
                    && string.CompareOrdinal(scope, newest) > 0))
            {
                // A scope counts by its newest folder, since each of its folders may raise
                // newestAt. On equal times the scope that sorts later in ordinal order wins, for
                // example "ann_b" over "ann_a", so listing order does not change the result.
                newest = scope;
                newestAt = dir.LastWriteUtc;
            }
        }

        return newest;
    }

    /// <summary>
    /// Whether a run named <paramref name="outputName"/> has ended: it left a
    /// usable final, and no state folder of it was written after that final.
    /// </summary>
    /// <param name="hasWholeFinal">
    /// Given a directory's name without its <c>-state</c> suffix, whether a usable
    /// whole final exists for it. Leave null when the caller cannot check.
    /// </param>
    public static bool IsFinished(
        IEnumerable<TrainingStateDirectory> directories, string outputName,
        Func<string, bool>? hasWholeFinal = null)
    {
        ArgumentNullException.ThrowIfNull(directories);
        ArgumentException.ThrowIfNullOrEmpty(outputName);

        // Newest state and newest final are tracked apart and compared at the end.
        DateTimeOffset? newestState = null;
        DateTimeOffset? newestFinal = null;
        foreach (var dir in directories)
        {
            if (dir is null)
                continue;
            // Classify gets outputName as its base, so for a stamped scope such as "ann_S" the
            // folder "ann_S-state" counts as its final and its epoch-tagged folders as its states.
            var classified = Classify(dir.Name, outputName);
            if (classified is not (var scope, var isFinal))
                continue;
            // With a plain base name, Classify can still attribute a folder to a longer stamped
            // scope, and such folders must not count toward this run.
            if (!string.Equals(scope, outputName, StringComparison.Ordinal))
                continue;

            if (isFinal)
            {
                // A final counts only when its whole file is really there.
                if (hasWholeFinal != null
                    && !hasWholeFinal(dir.Name[..^StateSuffix.Length]))
                    continue;
                newestFinal = Later(newestFinal, dir.LastWriteUtc);
            }
            else
            {
                newestState = Later(newestState, dir.LastWriteUtc);
            }
        }

        if (newestFinal is null)
            return false; // no usable final: the run has not ended
        // Equal times count as ended. A state folder written after the newest usable final means
        // training went on past it, so the run is unfinished. A usable final with no state folders
        // at all means finished.
        return newestState is null || newestFinal >= newestState;
    }

    /// <summary>
    /// The later of a running newest time and a candidate.
    /// </summary>
    private static DateTimeOffset Later(DateTimeOffset? current, DateTimeOffset candidate)
        => current is { } at && at >= candidate ? at : candidate;

    /// <summary>
    /// Splits a directory name into the run it belongs to and whether it holds a
    /// final rather than an epoch-tagged state.
    ///
    /// Returns null for directories that do not belong to this run, so an
    /// unrelated folder in the same place is never mistaken for it.
    /// </summary>
    private static (string Scope, bool IsFinal)? Classify(
        string name, string baseOutputName)
    {
        // Epoch-tagged folders are settled first, so a tag that reads as an epoch is always a
        // state and never a final.
        var scope = ScopeOf(name, baseOutputName);
        if (scope is not null)
            return (scope, false);

        if (name is null
            || name.Length < baseOutputName.Length + StateSuffix.Length
            || !name.StartsWith(baseOutputName, StringComparison.Ordinal)
            || !name.EndsWith(StateSuffix, StringComparison.Ordinal))
            return null;

        var tag = name.AsSpan(
            baseOutputName.Length,
            name.Length - baseOutputName.Length - StateSuffix.Length);
        // An empty tag is the base run's plain final. A tag starting with anything other than "-"
        // or "_" belongs to another run whose name merely starts with the base, such as
        // "anna-state" for base "ann", and is rejected below.
        if (tag.Length == 0)
            return (baseOutputName, true);

        // A final of the base run: the run's own name followed by a segment final tag.
        if (tag[0] == '-')
            return TrainingSegmentName.TryReadSegmentFinal(tag[1..], out _)
                ? (baseOutputName, true)
                : null;

        // A finished stamped run keeps its own minted stamp after an underscore,
        // optionally followed by its segment final tag.
        if (tag[0] != '_')
            return null;
        var afterStamp = tag[1..];
        // Only the first dash ends the stamp, and whatever follows it must read as a segment final
        // tag. With no dash, the whole remainder is the stamp: "ann_S-state" is a final of scope
        // "ann_S".
        var mark = afterStamp.IndexOf('-');
        var stamp = mark < 0 ? afterStamp : afterStamp[..mark];
        if (!TrainingRunStamp.IsMintedStamp(stamp))
            return null;
        return mark < 0
                || TrainingSegmentName.TryReadSegmentFinal(afterStamp[(mark + 1)..], out _)
            ? (string.Concat(baseOutputName.AsSpan(), "_".AsSpan(), stamp), true)
            : null;
    }

    /// <summary>
    /// The segmentation scope an epoch-tagged state folder belongs to: the
    /// configured base run for a bare epoch tag, or the base name joined with a
    /// minted stamp for a stamped run's epoch tag. Null for anything else.
    /// </summary>
    private static string? ScopeOf(string name, string baseOutputName)
    {
        if (name is null
            || name.Length < baseOutputName.Length + StateSuffix.Length
            || !name.StartsWith(baseOutputName, StringComparison.Ordinal)
            || !name.EndsWith(StateSuffix, StringComparison.Ordinal))
            return null;

        var tag = name.AsSpan(
            baseOutputName.Length,
            name.Length - baseOutputName.Length - StateSuffix.Length);
        if (tag.Length == 0)
            return null;

        if (tag[0] == '-')
            return TrainingSegmentName.TryReadEpoch(tag[1..], out _)
                ? baseOutputName
                : null;

        // A minted folder's epoch tag rides under the stamp.
        if (tag[0] != '_')
            return null;
        var rest = tag[1..];
        var mark = rest.IndexOf('-');
        // This rejects both a missing dash and an empty stamp, as in "ann_-3-state".
        if (mark <= 0)
            return null;

        var stamp = rest[..mark];
        // The scope keeps the underscore and stamp, which matches the scope Classify gives that
        // stamped run's finals, so IsFinished can pair them.
        return TrainingRunStamp.IsMintedStamp(stamp)
            && TrainingSegmentName.TryReadEpoch(rest[(mark + 1)..], out _)
                ? string.Concat(baseOutputName.AsSpan(), "_".AsSpan(), stamp)
                : null;
    }
}
