/*
 * The model fetch the repair and the "Fetch models" row run, and the fetch of the one model a
 * named gap says is missing. Each model already valid stays. One that is not is set aside before
 * it is replaced, unless keepOlder says an older model stays, and is put back when the new one
 * does not arrive whole.
 */
using Calletec.Infrastructure.Models;

namespace DradeDor.Sections.Settings;

public sealed partial class SettingsMaintenance
{
    public async Task<MaintenanceReport> FetchModelsAsync(
        IProgress<string>? liveOutput,
        IProgress<string>? technicalOutput,
        IProgress<MaintenanceLiveProgress>? detail,
        bool keepOlder,
        CancellationToken cancellationToken = default)
    {
        // Without a data root, or with a blank models folder, the fetch fails at once with one
        // sentence and touches nothing.
        if (_dataRoot.Current?.ModelsRoot is not { } modelsRoot || string.IsNullOrWhiteSpace(modelsRoot))
        {
            return new MaintenanceReport(false, ["No data root chosen yet, so there is nowhere to fetch models to."]);
        }

        // Optional, verify-only and non-downloadable models are left out here, as are models that
        // StagesOnThisComputer rejects.
        var artifacts = _models.Artifacts
            .Where(artifact => artifact.Required && artifact.IsDownloadable && !artifact.VerifyOnly && StagesOnThisComputer(artifact))
            .ToList();
        return await FetchAsync(modelsRoot, artifacts, liveOutput, technicalOutput, detail, keepOlder, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Fetches only the model the gap names.</summary>
    private async Task<MaintenanceReport> FetchNamedModelAsync(NamedToolsGap gap, IProgress<string>? liveOutput,
        IProgress<string>? technicalOutput, IProgress<MaintenanceLiveProgress>? detail, bool keepOlder,
        CancellationToken cancellationToken)
    {
        if (_dataRoot.Current?.ModelsRoot is not { } modelsRoot || string.IsNullOrWhiteSpace(modelsRoot))
        {
            return new MaintenanceReport(false, ["No data root chosen yet, so there is nowhere to fetch models to."]);
        }

        // The id is compared ordinally, so its case must match exactly.
        var artifacts = _models.Artifacts
            .Where(artifact => string.Equals(artifact.Id, gap.ModelArtifactId, StringComparison.Ordinal))
            .ToList();
        // This check is needed because FetchAsync given an empty list would report success with
        // the every-model-is-here sentence.
        if (artifacts.Count == 0)
        {
            return new MaintenanceReport(false, [$"Calletec does not know the model {gap.ModelArtifactId}, so it cannot fetch it."]);
        }
        return await FetchAsync(modelsRoot, artifacts, liveOutput, technicalOutput, detail, keepOlder, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<MaintenanceReport> FetchAsync(string modelsRoot, IReadOnlyList<ModelArtifactDescriptor> artifacts,
        IProgress<string>? liveOutput, IProgress<string>? technicalOutput, IProgress<MaintenanceLiveProgress>? detail,
        bool keepOlder, CancellationToken cancellationToken)
    {
        // Failures do not stop the loop: each artifact is tried in turn, and succeeded only ever
        // turns from true to false.
        List<string> lines = [];
        List<string> technical = [];
        bool succeeded = true;
        int keptOlder = 0;

        foreach (var artifact in artifacts)
        {
            ModelGroup group = GroupOf(artifact.Id);
            string subject = Capitalise(group.Subject);
            string destination = Path.Combine(modelsRoot, artifact.FileName);
            // A model that already verifies is left as it is and adds only a technical line, no
            // sentence for the person.
            var existing = await _downloader.VerifyAsync(artifact, destination, cancellationToken).ConfigureAwait(false);
            if (existing.IsValid)
            {
                Report(technicalOutput, technical, $"{artifact.FileName}: already on disk.");
                continue;
            }

            // With keepOlder true, a model read as Older or Unrecorded is counted and skipped
            // instead of replaced; any other state of what is on disk goes on to be set aside and
            // downloaded.
            ModelOnDisk onDisk = await ReadWhatIsThereAsync(modelsRoot, artifact, existing, cancellationToken).ConfigureAwait(false);
            // Without the pass, an older model that is whole stays where it is.
            if (keepOlder && onDisk is ModelOnDisk.Older or ModelOnDisk.Unrecorded)
            {
                keptOlder++;
                Report(technicalOutput, technical, KeptOlderLine(artifact, onDisk));
                continue;
            }

            // SetAside says whether the old file was moved away; a refusal marks the fetch failed
            // and skips this model's download, while the loop goes on to the next model.
            var (setAside, refusal) = SetAside(modelsRoot, artifact, group, onDisk, technicalOutput, technical);
            if (refusal is not null)
            {
                succeeded = false;
                lines.Add(refusal);
                continue;
            }

            liveOutput?.Report($"Fetching {group.Subject}.");
            try
            {
                await _downloader.DownloadAsync(artifact, destination, new FetchDetailProgress(artifact, detail), cancellationToken)
                    .ConfigureAwait(false);
                lines.Add($"{subject} {group.Are} now on this machine.");
                Report(technicalOutput, technical, $"{artifact.FileName}: downloaded and verified.");
                // The receipt is written only after the download returned without throwing,
                // following the verified technical line.
                WriteReceipt(modelsRoot, artifact, technicalOutput, technical);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the set-aside model is put back before the exception is
                // rethrown, so the caller gets no report; models fetched earlier in the loop stay.
                if (setAside)
                    PutBackAfterFailure(modelsRoot, artifact.FileName, stopped: true, technicalOutput, technical);
                throw;
            }
            catch (Exception ex) when (ex is ArtifactNotDownloadableException or InsufficientDiskSpaceException
                or ArtifactVerificationException or DownloadIncompleteException or HttpRequestException or IOException)
            {
                // These expected download failures become one explained sentence and a technical
                // line, the old model goes back if it was set aside, and the loop moves to the
                // next artifact.
                succeeded = false;
                lines.Add(Explain(ex, group, subject));
                Report(technicalOutput, technical, $"{artifact.FileName}: {ex.Message}");
                if (setAside)
                    PutBackAfterFailure(modelsRoot, artifact.FileName, stopped: false, technicalOutput, technical);
            }
        }

        if (keptOlder > 0)
        {
            // The count is written in the invariant culture; for example, keptOlder 3 gives 3
            // older models were kept, followed by the reason.
            lines.Add(keptOlder == 1
                ? "One older model was kept, because the pass does not include keeping the models current."
                : $"{keptOlder.ToString(System.Globalization.CultureInfo.InvariantCulture)} older models were kept, because the pass does not include keeping the models current.");
        }
        // The lines list stays empty only when every artifact already verified or the list was
        // empty, since every other path adds a sentence.
        if (lines.Count == 0)
        {
            lines.Add("Every model this version of Calletec expects is on this machine.");
        }

        // Keeping older models does not count as failure; only a refusal or a caught download
        // failure sets Succeeded to false.
        return new MaintenanceReport(succeeded, lines) { TechnicalLines = technical, KeptOlder = keptOlder };
    }
}
