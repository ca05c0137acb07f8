/*
 * Measures and removes what the app installed under either the models root or the runtime root of
 * the current data root. Plan picks the folder for the scope, lists the targets it recognises
 * (model files by pattern, tool folders by the names the resolver yields), asks ProtectedPaths
 * about the folder and the targets, and totals their bytes. RemoveAsync acts only on such a plan.
 * It refuses if the data root has moved or the protected-path check now fails; otherwise it clears
 * the ready markers and deletes the targets one at a time on a worker thread. Freed bytes are what
 * was measured minus what is still on disk.
 */
using System.Globalization;
using DradeDor.FirstRun;
using DradeDor.Onboarding.Acquisition;
using Calletec.Infrastructure.Journal;
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Resolution;

namespace DradeDor.Sections.Settings;

/// <summary>
/// Takes back the disk space used by trained models and by the tools the app installed,
/// while never touching what the person made.
/// </summary>
/// <remarks>
/// <para>
/// This is the app's only destructive file system code, so it is restrictive by design
/// and confined to the models root and the runtime root of the current data root:
/// </para>
/// <list type="bullet">
/// <item><description>
/// what is taken out is only what Calletec recognises as its own - a model's own files,
/// a partial download, a receipt, or the tool folders the resolver names;
/// </description></item>
/// <item><description>
/// reparse points are not followed when the folder is listed; and
/// </description></item>
/// <item><description>
/// nothing is removed where <see cref="ProtectedPaths"/> refuses the folder or its targets.
/// </description></item>
/// </list>
/// </remarks>
public sealed class FileSystemDiskReclaim : IDiskReclaim
{
    /// <summary>
    /// Added to a model file's full name to form its receipt, so cutting it off a receipt's path
    /// gives back the model's path.
    /// </summary>
    private const string ReceiptSuffix = ".calletec.json";

    /// <summary>
    /// Read afresh in both Plan and RemoveAsync, so a data-root change between the two calls is
    /// noticed.
    /// </summary>
    private readonly IDataRootStore _roots;
    private readonly IAppDataPaths _paths;
    private readonly IDirectorySizeProbe _size;

    /// <param name="roots">The data-root seam, read once per operation.</param>
    /// <param name="paths">Where the "did this" markers live.</param>
    /// <param name="size">How a subtree is measured.</param>
    public FileSystemDiskReclaim(IDataRootStore roots, IAppDataPaths paths, IDirectorySizeProbe size)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(size);
        _roots = roots;
        _paths = paths;
        _size = size;
    }

    /// <inheritdoc />
    public ReclaimPlan Plan(ReclaimScope scope)
    {
        // With no data root there is no folder to name, so the empty plan carries no Subtree
        // either.
        DataRootLayout? layout = _roots.Current;
        if (layout is null)
        {
            return new ReclaimPlan(scope, [], 0);
        }

        string subtree = SubtreeOf(layout, scope);
        // A missing folder gives an empty plan that still records which folder was looked at.
        if (!Directory.Exists(subtree))
        {
            return new ReclaimPlan(scope, [], 0) { Subtree = subtree };
        }

        // The folder alone is checked first, with no targets, so a protected folder is refused
        // before anything in it is listed.
        string? subtreeRefusal = ProtectedPaths.Refusal(subtree, [], _paths, layout);
        if (subtreeRefusal is not null)
        {
            return ReclaimPlan.Refused(scope, RefusalFor(scope), subtreeRefusal) with
            {
                Subtree = subtree,
            };
        }

        // Targets depend on the scope: every recognised model file for Models, otherwise the
        // top-level tool folders. Unrecognised counts the entries left alone.
        IReadOnlyList<string> targets;
        int unrecognised;
        string? refusal;
        long bytes;
        (targets, unrecognised) = scope == ReclaimScope.Models
            ? ModelTargets(subtree)
            : RuntimeTargets(subtree);

        // The second check includes the targets, so one protected target refuses the whole plan
        // rather than being quietly dropped.
        refusal = ProtectedPaths.Refusal(subtree, targets, _paths, layout);
        if (refusal is not null)
        {
            // Refuse outright - carrying no targets, so nothing can act on the plan.
            return ReclaimPlan.Refused(scope, RefusalFor(scope), refusal) with
            {
                Subtree = subtree,
            };
        }

        // Folders are measured whole and files by length. For example, a 2 GB model and a 10 MB
        // partial download give 2.01 GB.
        bytes = TargetBytes(targets);
        return new ReclaimPlan(scope, targets, bytes)
        {
            Subtree = subtree,
            LeftInPlace = unrecognised,
        };
    }

    /// <inheritdoc />
    public async Task<ReclaimOutcome> RemoveAsync(
        ReclaimPlan plan,
        IProgress<string>? technical,
        CancellationToken cancellationToken)
    {
        // A refused plan is answered with its own sentence before anything is touched, markers
        // included; a missing detail becomes, for example, "Models: refused.".
        ArgumentNullException.ThrowIfNull(plan);
        if (plan.IsRefused)
        {
            return Refused(plan.Scope, plan.Refusal, plan.RefusalDetail ?? $"{plan.Scope}: refused.");
        }

        DataRootLayout? layout = _roots.Current;
        // The folder the current data root maps this scope to now, compared below with the folder
        // the plan was measured in.
        string? expected = layout is null ? null : SubtreeOf(layout, plan.Scope);

        // An empty plan carries no targets, so there is nothing it could name.
        if (!plan.IsEmpty && (
            expected is null
            || (plan.Subtree is { } planned && !OwnedPath.Same(planned, expected))))
        {
            // This fires when a non-empty plan now has no data root, or when its recorded Subtree
            // is not the same path as expected. A plan without a Subtree skips the comparison.
            return Refused(
                plan.Scope,
                "Nothing was removed, because the folder changed after it was measured. "
                + "Remove them again from this screen to measure it as it is now.",
                $"{plan.Scope}: measured in '{plan.Subtree}', and the folder in use now is '{expected}'.");
        }

        if (!plan.IsEmpty && expected is not null)
        {
            // The protected-path check is run again on the current state with the plan's own
            // targets, because what was allowed when measured may not be allowed now.
            string? recheck = ProtectedPaths.Refusal(expected, plan.Targets, _paths, layout);
            if (recheck is not null)
            {
                return Refused(
                    plan.Scope,
                    "Nothing was removed, because the folder changed after it was measured. "
                    + "Remove them again from this screen to measure it as it is now.",
                    recheck);
            }
        }

        // The markers go before the files do: a crash between the two then leaves
        // files on disk to be found again, never a marker pointing at nothing.
        ClearMarker(plan.Scope);

        // The markers are cleared even when there is nothing to remove.
        if (plan.IsEmpty)
        {
            // An empty plan reports zero bytes and no paths, only the two sentences.
            return new ReclaimOutcome(
                plan.Scope,
                false,
                0,
                [],
                [],
                ["There was nothing there to remove."],
                [$"{plan.Scope}: nothing on disk to remove."]);
        }

        List<string> removed = new();
        List<string> kept = new();
        List<string> technicalLines = new();
        // Deleting runs on the thread pool. The token is checked before each target, so cancelling
        // stops between targets and throws: earlier removals and the cleared markers stay, and no
        // outcome is built.
        await Task.Run(
            () =>
            {
                foreach (string target in plan.Targets)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Only model targets are judged again here; runtime folders go straight to
                    // RemoveOne.
                    if (plan.Scope == ReclaimScope.Models && !MayRemoveModelFile(target, technicalLines, technical))
                    {
                        // Not removable: left untouched, and counted.
                        if (File.Exists(target) || Directory.Exists(target))
                        {
                            kept.Add(target);
                        }
                        continue;
                    }

                    RemoveOne(target, removed, kept, technical);
                }
            },
            cancellationToken).ConfigureAwait(false);

        // Measuring the same targets after deleting gives what is still on disk, and freed is the
        // planned total minus that. For example, a 3 GB plan with 200 MB left gives 2.8 GB; if the
        // files grew, the result is floored at zero.
        long requested = TargetBytes(plan.Targets);
        long freed = Math.Max(0, plan.Bytes - requested);
        List<string> userSentences = new();
        // Only full success names the bytes freed; otherwise the sentence gives how many targets
        // stayed.
        if (kept.Count == 0)
        {
            userSentences.Add(string.Format(
                CultureInfo.InvariantCulture,
                plan.Scope == ReclaimScope.Models
                    ? ReclaimFormats.ModelsRemoved
                    : ReclaimFormats.RuntimeRemoved,
                ByteSize.Describe(freed)));
        }
        else
        {
            userSentences.Add(string.Format(
                CultureInfo.InvariantCulture,
                ReclaimFormats.PartlyRemoved,
                kept.Count.ToString(CultureInfo.InvariantCulture)));
        }

        // LeftInPlace comes from the plan's count of unrecognised entries, not from this run.
        if (plan.LeftInPlace > 0)
        {
            userSentences.Add(plan.Scope == ReclaimScope.Models
                ? "Files in the models folder that Calletec cannot tell it put there are "
                  + "left as they are."
                : "Files in the tools folder that Calletec did not put there are left as "
                  + "they are.");
        }

        // The advice to restart is given only when every target went.
        if (kept.Count == 0)
        {
            userSentences.Add("Close Calletec and open it again before training or rendering.");
        }

        // The technical lines run in order: notes from MayRemoveModelFile first, then removals,
        // then what stayed.
        foreach (string path in removed)
        {
            technicalLines.Add(path + ": removed.");
        }

        foreach (string path in kept)
        {
            technicalLines.Add(path + ": still on disk after the removal.");
        }

        // Success is true only when nothing was kept.
        return new ReclaimOutcome(
            plan.Scope,
            kept.Count == 0,
            freed,
            removed,
            kept,
            userSentences,
            technicalLines);
    }

    #region Guardrails

    /// <summary>
    /// Models maps to ModelsRoot, and every other scope maps to RuntimeRoot.
    /// </summary>
    private static string SubtreeOf(DataRootLayout layout, ReclaimScope scope) =>
        scope == ReclaimScope.Models ? layout.ModelsRoot : layout.RuntimeRoot;

    private static string RefusalFor(ReclaimScope scope) =>
        scope == ReclaimScope.Models
            ? "Nothing was removed, because the models folder also holds things Calletec "
              + "must keep, such as your likenesses or your licence. Choose a separate "
              + "folder for the models from this screen, then remove them."
            : "Nothing was removed, because the tools are in a folder that also holds things "
              + "Calletec must keep, such as your likenesses or your licence. Choose a separate "
              + "folder for your work from this screen, then remove them.";

    /// <summary>
    /// Refusals carry zero bytes and no paths. The sentence can be null when a refused plan had no
    /// text of its own.
    /// </summary>
    private static ReclaimOutcome Refused(
        ReclaimScope scope,
        string? sentence,
        string detail) =>
        new ReclaimOutcome(
            scope,
            false,
            0,
            [],
            [],
            [sentence],
            [detail]);

    #endregion

    #region What is recognised as ours

    /// <summary>
    /// The model files under <paramref name="modelsRoot"/> that Calletec recognises as its
    /// own, leaving the superseded store out.
    /// </summary>
    private static (IReadOnlyList<string> Targets, int Unrecognised) ModelTargets(string modelsRoot)
    {
        // The superseded store's folder is filtered out before anything is recognised, so files in
        // it are neither targets nor counted as unrecognised.
        string kept = SupersededStore.FolderFor(modelsRoot);
        string[] files = SafeFiles(modelsRoot)
            .Where(file => !OwnedPath.IsSameOrInside(file, kept))
            .ToArray();
        // Unrecognised is the number of listed files minus this recognised subset.
        string[] recognised = files.Where(ModelFiles.IsCalletecs).ToArray();

        // Partial downloads go first, then their records, then the models themselves,
        // and the receipts last.
        List<string> targets = new();
        // For one model m.bin the order is m.bin.part, m.bin.part.meta, m.bin,
        // m.bin.calletec.json. Receipts come last because a receipt may go only once its model is
        // gone. Ordinal order within each group keeps the list the same from run to run.
        targets.AddRange(recognised.Where(IsPart).Order(StringComparer.Ordinal));
        targets.AddRange(recognised.Where(IsPartMeta).Order(StringComparer.Ordinal));
        targets.AddRange(
            recognised.Where(file => !IsPart(file) && !IsPartMeta(file) && !IsReceipt(file))
                .Order(StringComparer.Ordinal));
        targets.AddRange(recognised.Where(IsReceipt).Order(StringComparer.Ordinal));
        return (targets, files.Length - recognised.Length);
    }

    /// <summary>
    /// Whether <paramref name="target"/> may go, judged against the files themselves.
    /// </summary>
    /// <remarks>
    /// A receipt is removable only while the model it describes is gone.
    /// </remarks>
    private static bool MayRemoveModelFile(string target, List<string> technicalLines, IProgress<string>? technical)
    {
        if (IsReceipt(target))
        {
            // For example, m.bin.calletec.json points at m.bin, and the receipt stays while m.bin
            // exists.
            if (File.Exists(target[..^ReceiptSuffix.Length]))
            {
                string keptNote = target + ": kept, because the model it describes is still on disk.";
                technicalLines.Add(keptNote);
                technical?.Report(keptNote);
                return false;
            }

            return true;
        }

        // Recognition is run again at removal time, and a folder now standing at a target's path
        // is never removed here.
        if (!Directory.Exists(target) && ModelFiles.IsCalletecs(target))
        {
            // A model file Calletec recognises as its own.
            return true;
        }

        // Anything else is left in place, and said so, if it is still there.
        if (File.Exists(target) || Directory.Exists(target))
        {
            string note = target + ": left in place, because Calletec can no longer tell "
                                 + "it put it there.";
            technicalLines.Add(note);
            technical?.Report(note);
        }

        return false;
    }

    /// <summary>The entries of the tools folder that Calletec installed.</summary>
    private static (IReadOnlyList<string> Targets, int Unrecognised) RuntimeTargets(string runtimeRoot)
    {
        string[] entries;
        try
        {
            // Only direct children are listed. A listing error gives no targets and an
            // unrecognised count of zero.
            entries = Directory.GetFileSystemEntries(runtimeRoot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ([], 0);
        }

        HashSet<string> owned = RuntimeFolders(runtimeRoot);
        // Entries are matched by name against the owned top-level names, so a file with such a
        // name at the top level is a target too.
        string[] targets = entries
            .Where(entry => owned.Contains(Path.GetFileName(entry)))
            .Order(StringComparer.Ordinal)
            .ToArray();
        return (targets, entries.Length - targets.Length);
    }

    /// <summary>
    /// The top-level folders under the runtime root that Calletec installed: resolved
    /// through the same <see cref="RuntimeResolver"/> the render path uses.
    /// </summary>
    private static HashSet<string> RuntimeFolders(string runtimeRoot)
    {
        // The resolver is built for this root alone, so the names it resolves match what the
        // render path would use here.
        RuntimeResolver resolver = new(new RuntimeOptions { RuntimeRoot = runtimeRoot });
        List<string> directories = [TrainerSource.DirectoryFor(runtimeRoot), Path.Combine(runtimeRoot, "tools")];
        directories.AddRange(RuntimeResolver.SelfContainedEnvironment(runtimeRoot).Values);
        foreach (RuntimeComponent component in Enum.GetValues<RuntimeComponent>())
        {
            directories.Add(resolver.Resolve(component).EnvironmentDirectory);

            // The folder holding the backend's launchers is named for removal too.
            directories.Add(BackendScripts.DirectoryFor(component, runtimeRoot));
        }

        string root = OwnedPath.Full(runtimeRoot);
        HashSet<string> folders = new(HostPaths.Comparer);
        foreach (string directory in directories)
        {
            // Blank paths, relative paths and paths outside the root are skipped, so a component
            // resolved elsewhere adds nothing.
            if (string.IsNullOrWhiteSpace(directory)
                || !Path.IsPathFullyQualified(directory)
                || !OwnedPath.IsInside(directory, root))
            {
                continue;
            }

            // Only the top-level folder under the root is named.
            folders.Add(Path.GetRelativePath(root, OwnedPath.Full(directory)).Split(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar)[0]);
        }

        return folders;
    }

    /// <summary>
    /// This does not match ".part.meta", which ends in ".meta".
    /// </summary>
    private static bool IsPart(string path) => path.EndsWith(".part", StringComparison.Ordinal);

    private static bool IsPartMeta(string path) =>
        path.EndsWith(".part.meta", StringComparison.Ordinal);

    private static bool IsReceipt(string path) =>
        path.EndsWith(ReceiptSuffix, StringComparison.Ordinal);

    /// <summary>Every file under a folder, skipping reparse points and unreadable entries.</summary>
    private static string[] SafeFiles(string root)
    {
        try
        {
            // The walk is recursive. Unreadable entries are skipped, and reparse points are
            // neither listed nor entered.
            return Directory.GetFiles(root, "*", Enumeration);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// A fresh options object is built on every read.
    /// </summary>
    private static EnumerationOptions Enumeration => new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>
    /// The combined size of the files named by absolute paths.
    /// </summary>
    private static long FileBytes(IEnumerable<string> targets)
    {
        long total = 0;
        foreach (string file in targets)
        {
            try
            {
                FileInfo info = new(file);
                if (info.Exists)
                {
                    // Missing and unreadable files add nothing.
                    total += info.Length;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable file counts as nothing.
            }
        }

        return total;
    }

    /// <summary>
    /// What the named files and folders add up to; folders are measured whole.
    /// </summary>
    private long TargetBytes(IEnumerable<string> targets)
    {
        long total = 0;
        foreach (string target in targets)
        {
            // A folder is measured as a subtree; anything else is read as a single file.
            total += Directory.Exists(target) ? Measure(target) : FileBytes([target]);
        }

        return total;
    }

    /// <summary>
    /// The bytes under a subtree: the probe's number, or - where it has none - the
    /// files counted one at a time.
    /// </summary>
    private long Measure(string subtree)
    {
        if (!Directory.Exists(subtree))
        {
            return 0;
        }

        // When the probe returns null, the files are counted one at a time, with the same skipping
        // of reparse points.
        long? probed = _size.TotalBytes(subtree);
        return probed ?? FileBytes(SafeFiles(subtree));
    }

    /// <summary>
    /// Removes one target, whether a file or a folder.
    /// </summary>
    private static void RemoveOne(
        string target,
        List<string> removed,
        List<string> kept,
        IProgress<string>? technical)
    {
        try
        {
            // The folder test comes first because a target may be either a folder or a file.
            if (Directory.Exists(target))
            {
                Directory.Delete(target, recursive: true);
            }
            else if (File.Exists(target))
            {
                File.Delete(target);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            kept.Add(target);
            technical?.Report(target + ": could not be removed (" + ex.Message + ")");
            return;
        }

        // The result is judged by what exists afterwards, not by the call returning. A target that
        // was already gone is counted as removed.
        if (Directory.Exists(target) || File.Exists(target))
        {
            kept.Add(target);
            technical?.Report(target + ": still on disk after the removal.");
        }
        else
        {
            removed.Add(target);
            technical?.Report(target + ": removed.");
        }
    }

    private void ClearMarker(ReclaimScope scope)
    {
        // Models clear ".models-ready" and other scopes clear ".runtime-ready"; ".preparing-ready"
        // is cleared for both.
        FirstRunMarkers.Clear(
            _paths,
            scope == ReclaimScope.Models ? ".models-ready" : ".runtime-ready");

        FirstRunMarkers.Clear(_paths, ".preparing-ready");
    }

    #endregion
}
