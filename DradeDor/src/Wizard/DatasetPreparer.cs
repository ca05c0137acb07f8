/*
 * Runs up to four passes over the draft's photographs, each limited to the scope's working set
 * when there is one. A pass sends the repairable photographs to the fix service and swaps each
 * result in at its original's index. It then asks the crop service for a close-up copy of each
 * eligible photograph, adds the copies that can train and records the rest as taken out. Counts of
 * repaired, kept and declined copies build up across passes and feed both the returned outcome and
 * DescribeArrivalPass. Cancellation returns what was done so far, and the listed failures are
 * wrapped together with those counts.
 */
using System.Globalization;
using Calletec.Core.Evaluation;
using Calletec.Core.Training;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Processes;

namespace DradeDor.Wizard;

/// <summary>
/// Repairs the dataset in up to four passes, stopping early when a pass makes nothing better. A repaired photograph
/// replaces its original record, and close-up copies that can train are added beside their originals.
/// </summary>
public sealed class DatasetPreparer : IDatasetPreparer
{
    private readonly IDatasetFixService _fixer;
    private readonly ICropCopyService  _cropper;

    /// <summary>
    /// Takes the case rule from BackendPhotographReader.PlatformFoldsCase, which then governs both
    /// the scope's path set and how Apply matches results to originals.
    /// </summary>
    public DatasetPreparer(IDatasetFixService fixer, ICropCopyService cropper)
        : this(fixer, cropper, DradeDor.Wizard.FolderBrowsing.BackendPhotographReader.PlatformFoldsCase) { }

    /// <summary>Seam for tests, which fix the answer instead of asking this machine.</summary>
    internal DatasetPreparer(IDatasetFixService fixer, ICropCopyService cropper, bool foldCase)
    {
        ArgumentNullException.ThrowIfNull(fixer);
        ArgumentNullException.ThrowIfNull(cropper);
        _fixer = fixer;
        _cropper = cropper;
        FoldsCase = foldCase;
    }

    /// <summary>
    /// When true, paths are compared ignoring case, both in the scope's working set and when a
    /// repair result is matched to its original.
    /// </summary>
    internal bool FoldsCase { get; }

    /// <summary>Describes what one preparation pass did, or null when it did nothing.</summary>
    public static string DescribeArrivalPass(int repaired, int cropped, int declined)
    {
        // With nothing repaired and nothing kept, the text speaks only of declined copies, and a
        // pass that declined none gets null. For example (0, 0, 2) gives "Cropped 2 close-up
        // copies. None could train, so none were kept."
        if (repaired == 0 && cropped == 0)
        {
            return declined <= 0
                ? null
                : string.Create(CultureInfo.InvariantCulture, $"Cropped {declined} close-up {(declined == 1 ? "copy" : "copies")}. None could train, so none were kept.");
        }

        string word = repaired == 1 ? "photograph" : "photographs";
        string copies = cropped == 1 ? "copy" : "copies";
        // Sentences are appended in a fixed order. For example (3, 1, 0) gives "Repaired 3
        // photographs and kept 1 close-up copy. The scores still describe your photographs. Every
        // original is still here."
        string line = repaired > 0
            ? cropped > 0
                ? string.Create(CultureInfo.InvariantCulture, $"Repaired {repaired} {word} and kept {cropped} close-up {copies}.")
                : string.Create(CultureInfo.InvariantCulture, $"Repaired {repaired} {word}.")
            : string.Create(CultureInfo.InvariantCulture, $"Kept {cropped} close-up {copies}.");

        if (repaired > 0)
        {
            line += repaired == 1 ? " The score still describes your photograph." : " The scores still describe your photographs.";
        }

        // Declined copies reach this point only when something was also repaired or kept, because
        // the case with declines alone returned above.
        if (declined > 0)
        {
            line += declined == 1 ? " One more could not train and was left out." : string.Create(CultureInfo.InvariantCulture, $" {declined} more could not train and were left out.");
        }

        if (cropped > 0)
        {
            line += " Every original is still here.";
        }

        return line;
    }

    public async Task<PreparationOutcome> PrepareAsync(
        IWizardProjectDraft draft,
        PreparationPermissions permissions,
        PreparationScope scope,
        IProgress<PreparationStep> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // A null working set means every photograph is in scope, as InScope shows. A non-null set
        // grows below as kept copies are added.
        var inScope = scope.ToWorkingSet(FoldsCase);

        int repaired = 0;
        int cropped = 0;
        int declined = 0;
        bool cancelled = false;
        // Holds the last reported percentage, clamped to 0 to 100, so the messages this method
        // sends itself carry the latest figure instead of starting again from zero.
        double percent = 0;

        bool InScope(DraftImage image) => inScope is null || inScope.Contains(image.Path);

        // Relays each service snapshot to the caller, turning a null message into an empty string
        // and keeping the percentage for later step messages.
        var step = new SynchronousProgress<JobProgress>(snapshot =>
        {
            percent = Math.Clamp(snapshot.Percent, 0, 100);
            progress?.Report(new PreparationStep(snapshot.Message ?? string.Empty, percent));
        });

        // A failure past this point carries what was repaired before it, so the caller can put it back.
        try
        {
            // Each pass repairs what is left. A pass that gets something better runs again, because repairing a
            // photograph is the thing that changes what else needs repairing.
            for (int pass = 0; pass < 4 && !cancelled; pass++)
            {
                bool progressed = false;

                // Recomputed on every pass from the draft's current images, which the previous
                // pass may have replaced or added to.
                var toFix = draft.Images
                    .Where(i => InScope(i) && IsRepairable(i))
                    .ToList();

                // Without repair permission the repair half is skipped, but the crop half of the
                // pass still runs.
                if (toFix.Count > 0 && permissions.MayRepair)
                {
                    progress?.Report(new PreparationStep(
                        toFix.Count == 1 ? "Repairing this photograph." : "Repairing photographs.",
                        percent));

                    IReadOnlyList<FixedImage> results;
                    try
                    {
                        // ConfigureAwait(true) resumes on the captured context, and the draft is
                        // changed after this await.
                        results = await _fixer.FixAsync(
                            draft.SubjectClass, draft.TrainingSettings.Resolution, toFix, step, cancellationToken)
                            .ConfigureAwait(true);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        // Only a cancellation on this call's own token is caught here. The break
                        // leaves the pass loop before any cropping, and the outcome is reported as
                        // not exhausted.
                        cancelled = true;
                        break;
                    }

                    // Only results whose original is still in the draft count, so the repaired
                    // total can be lower than results.Count.
                    var applied = Apply(draft, results);
                    if (applied.Count > 0)
                    {
                        repaired += applied.Count;
                        progressed = true;
                    }
                }

                // Worked out after the repairs, so a photograph that was just replaced is judged
                // by its repaired record.
                var candidates = draft.Images
                    .Where(i => InScope(i) && CanCrop(draft, i, permissions))
                    .ToList();
                var made = new List<DraftImage>(candidates.Count);
                var rejected = new List<DraftImage>();

                for (int k = 0; k < candidates.Count; k++)
                {
                    progress?.Report(new PreparationStep(
                        string.Create(CultureInfo.InvariantCulture, $"Cropping close-up copy {k + 1} of {candidates.Count}."), percent));

                    DraftImage copy;
                    try
                    {
                        copy = await _cropper.CropCopyAsync(
                            draft.SubjectClass, draft.TrainingSettings.Resolution, candidates[k], step, cancellationToken)
                            .ConfigureAwait(true);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        cancelled = true;
                        // Ends only the crop loop. Copies already made in this pass are still
                        // added or remembered below before the pass loop stops.
                        break;
                    }

                    // A null copy is neither kept nor declined, so it adds to no count.
                    if (copy is null)
                    {
                        continue;
                    }

                    // Only a copy that can train is worth keeping.
                    if (copy.CanTrain)
                    {
                        made.Add(copy);
                    }
                    else
                    {
                        rejected.Add(copy);
                    }
                }

                // Declined copies add to the total but do not count as progress for this pass.
                declined += rejected.Count;

                if (rejected.Count > 0)
                {
                    using (draft.DeferChanges())
                    {
                        foreach (var copy in rejected)
                        {
                            // Remembered, so the same copy is not made again.
                            draft.RememberTakenOut(copy);
                        }
                    }
                }

                if (made.Count > 0)
                {
                    using (draft.DeferChanges())
                    {
                        foreach (var copy in made)
                        {
                            draft.AddImage(copy);

                            // A new copy belongs to the scope its source was in.
                            inScope?.Add(copy.Path);
                        }
                    }

                    // Kept copies count as progress, so another pass runs while passes remain; the
                    // new copies may themselves be repairable or croppable.
                    cropped += made.Count;
                    progressed = true;
                }

                // A pass that neither applied a repair nor kept a copy ends the loop early.
                // Cancellation ends it as well.
                if (cancelled || !progressed)
                {
                    break;
                }
            }

            if (cancelled)
            {
                // A cancelled run is never reported as exhausted, even when no work was left.
                return new PreparationOutcome(repaired, cropped, false, declined);
            }

            // True only when nothing in scope is left to do: no repairable photograph (or repair
            // not allowed) and no photograph still worth cropping. If all four passes run with
            // work still left, this is false.
            bool exhausted =
                (!permissions.MayRepair || !draft.Images.Any(i => InScope(i) && IsRepairable(i)))
                && !draft.Images.Any(i => InScope(i) && CanCrop(draft, i, permissions));

            return new PreparationOutcome(repaired, cropped, exhausted, declined);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Only these exception types are wrapped with the counts so far. Other exceptions,
            // including a cancellation not raised by this call's token, propagate unwrapped.
            throw new DatasetPreparationException(
                new PreparationOutcome(repaired, cropped, false, declined), ex);
        }
    }

    /// <summary>
    /// Repairable means the file is present, has no prepared copy yet and has at least one
    /// auto-fixable finding.
    /// </summary>
    private static bool IsRepairable(DraftImage image)
        => !image.IsMissing && image.PreparedPath is null && image.Evaluation.AutoFixable.Count > 0;

    /// <summary>
    /// The permission and worth checks run first, so the cropper predicts a path only for a
    /// photograph that passes both. The caller applies the scope check separately.
    /// </summary>
    private bool CanCrop(IWizardProjectDraft draft, DraftImage image, PreparationPermissions permissions)
    {
        if (!permissions.MayCrop || !CropCopyRule.IsWorthTaking(image))
        {
            return false;
        }

        // The predicted path lets a copy be recognised as a duplicate before it is made; a null
        // prediction rules the photograph out.
        var predicted = _cropper.PredictedCropPath(image);
        if (predicted is null)
        {
            return false;
        }

        // A copy already in the set is not made again.
        if (CropCopyRule.AlreadyInSet(draft.Images.Select(i => i.Path), predicted))
        {
            return false;
        }

        // Nor is a copy that was declined before.
        return !CropCopyRule.WasTakenOut(draft.TakenOut, predicted);
    }

    /// <summary>Replaces each repaired original with a record of its repaired copy, and reports which took.</summary>
    private List<FixedImage> Apply(IWizardProjectDraft draft, IReadOnlyList<FixedImage> results)
    {
        var applied = new List<FixedImage>(results.Count);
        var comparison = FoldsCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        // One change for the whole batch rather than one per image.
        using (draft.DeferChanges())
        {
            foreach (var result in results)
            {
                // Matched by path with the same case rule as the scope. A result whose original is
                // gone from the draft is skipped and not counted.
                var original = draft.Images.FirstOrDefault(i => string.Equals(i.Path, result.OriginalPath, comparison));
                if (original is null)
                {
                    continue;
                }

                var replacement = RepairedRecord.Replacing(original, result);

                // Guards the lookup by reference, because FirstOrDefault matched by path; a record
                // not found here is skipped.
                int at = draft.Images.IndexOf(original);
                if (at < 0)
                {
                    continue;
                }

                // Assigning by index keeps the photograph in its place in the list.
                draft.Images[at] = replacement;
                applied.Add(result);
            }
        }

        return applied;
    }
}
