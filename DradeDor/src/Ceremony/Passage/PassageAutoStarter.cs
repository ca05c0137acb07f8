/*
 * Decides, whenever the wizard reaches the passage step or the owner asks to train again, whether
 * to re-attach to a recorded run, refuse with a stated reason, or save the draft and start a new
 * training job. Every path goes through EnterPassageAsync. It tries the stored run record first.
 * An unreadable record blocks once and is set aside only on a later owner-asked entry, after the
 * worker reports idle. Otherwise it falls through to StartPassageAsync. _entry holds the current
 * entry task and _unbegunAsk keeps at most one owner request pending. Dispose unhooks every
 * handler and cancels the token the awaits observe.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using DradeDor.Navigation;
using DradeDor.Wizard;
using Calletec.Core.Licensing;
using Calletec.Core.Project;
using Calletec.Core.Safeguards;
using Calletec.Core.Training;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Worker.Client;

namespace DradeDor.Ceremony.Passage;

public sealed class PassageAutoStarter : IDisposable
{
    private readonly WizardViewModel _wizard;
    private readonly PassageStep? _passage;
    private readonly ICeremonyLikeness _likeness;
    private readonly IWizardProjectDraft _draft;
    private readonly IProjectDocumentStore _documents;
    private readonly IPassageRecordStore? _records;
    private readonly IRunInFlight? _runInFlight;
    private readonly IRunAsked? _runAsked;
    private readonly IEntitlementGate? _entitlementGate;
    private readonly ICalletecCloudTrainAgain? _cloudTrainAgain;
    /// <summary>
    /// Latest entry task. TryStart and the train-again paths read it so a second entry does not
    /// start while one is still running.
    /// </summary>
    private Task? _entry;
    /// <summary>
    /// Entry chained behind a running one by StartAfterAsync. It is compared by reference, so
    /// another press while it waits does not chain a third.
    /// </summary>
    private Task? _queued;
    private bool _disposed;

    internal const string UnreadableRecordReason =
        "Training did not start. Calletec could not read its record of the last run, which may still be "
        + "going. Train again checks that nothing is running here, then sets that record aside and "
        + "starts.";

    internal const string TrainerStillWorkingReason =
        "Training did not start. The trainer here is still at work, so Calletec kept its record of the "
        + "last run. Train again once it has finished.";

    internal const string CouldNotSetAsideReason =
        "Training did not start. Calletec could not set aside its record of the last run. Nothing has "
        + "been lost.";

    /// <summary>
    /// Task from the cloud train-again path. It stays completed until that path is chosen, so it
    /// can always be awaited.
    /// </summary>
    internal Task CloudTrainAgain { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Marks the owner request not yet begun. While it is non-null, further requests are ignored,
    /// and only AskBegun with the same object clears it.
    /// </summary>
    private object? _unbegunAsk;
    /// <summary>
    /// Set once the unreadable-record reason has been shown. The next owner-asked entry then sets
    /// the record aside instead of blocking again.
    /// </summary>
    private bool _unreadableSaid;
    /// <summary>
    /// Job of another likeness whose end could not be read, remembered after its reason was shown
    /// once.
    /// </summary>
    private JobId? _unreadEndSaid;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly CancellationToken _stopping;

    public PassageAutoStarter(
        MainWizardFlowViewModel flow,
        ICeremonyLikeness likeness,
        IWizardProjectDraft draft,
        IProjectDocumentStore documents,
        IPassageRecordStore? records = null,
        IRunInFlight? runInFlight = null,
        IRunAsked? runAsked = null,
        IEntitlementGate? entitlementGate = null,
        ICalletecCloudTrainAgain? cloudTrainAgain = null)
    {
        ArgumentNullException.ThrowIfNull(flow);
        ArgumentNullException.ThrowIfNull(likeness);
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(documents);

        _wizard = flow.Wizard;
        // Null when the flow has no passage step. Every handler then returns early and nothing
        // ever starts.
        _passage = flow.Steps.OfType<PassageStep>().FirstOrDefault();
        _likeness = likeness;
        _draft = draft;
        _documents = documents;
        _records = records;
        _runInFlight = runInFlight;
        _runAsked = runAsked;
        _entitlementGate = entitlementGate;
        _cloudTrainAgain = cloudTrainAgain;
        _stopping = _lifetime.Token;

        _wizard.PropertyChanged += OnWizardPropertyChanged;
        if (_runAsked is not null)
        {
            _runAsked.Changed += OnRunAskedChanged;
        }
        if (_passage is not null)
        {
            _passage.Host.RunAgainRequested += OnTrainAgainPressed;
            // Hands the host the same record store and in-flight tracker this class reads.
            _passage.Host.RecordRunsIn(_records, _runInFlight);
        }
        // Covers construction while the wizard already shows the passage step; otherwise the first
        // CurrentStep change starts it.
        TryStart();
    }

    private void OnWizardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WizardViewModel.CurrentStep))
        {
            TryStart();
        }
    }

    /// <summary>
    /// A run asked for by the run-asked source acts like a local train-again and never takes the
    /// cloud route; a withdrawn ask starts nothing.
    /// </summary>
    private void OnRunAskedChanged(object? sender, EventArgs e)
    {
        if (_runAsked?.IsAsked == true) OnRunAgainRequested(sender, e);
    }

    /// <summary>
    /// Routes a train-again press: the cloud path when it is chosen, the cloud's refusal when it
    /// has one, else the local path. The cloud path does nothing while an entry runs and the shown
    /// run has neither CrownEarned nor RunIsOver.
    /// </summary>
    private void OnTrainAgainPressed(object? sender, EventArgs e)
    {
        if (_disposed || _passage is null)
        {
            return;
        }
        var cloud = _cloudTrainAgain;
        if (cloud is not null && cloud.IsChosen)
        {
            var running = _entry;
            if (running is not null && !running.IsCompleted && !_passage.Host.Crown.CrownEarned
                && !_passage.Host.Passage.RunIsOver)
            {
                return;
            }
            CloudTrainAgain = cloud.TrainAgainAsync();
        }
        else if (cloud?.TrainAgainRefusal is { } refusal)
        {
            cloud.SayTrainAgainRefusal(refusal);
        }
        else
        {
            OnRunAgainRequested(sender, e);
        }
    }

    /// <summary>
    /// Starts or queues an owner-asked entry. While an entry runs, the press is dropped if the
    /// shown run is neither crowned nor over, and also if the running entry is already the chained
    /// one. Otherwise the press is chained after the running entry.
    /// </summary>
    private void OnRunAgainRequested(object? sender, EventArgs e)
    {
        if (_disposed || _passage is null)
        {
            return;
        }

        // One question at a time, true upon the place and the record alike (Rams/30).
        if (_unbegunAsk is not null)
        {
            return;
        }

        // A fresh object identifies this request, so AskBegun clears only its own mark and never a
        // later one.
        var ask = new object();
        var running = _entry;
        if (running is not null && !running.IsCompleted)
        {
            if (!_passage.Host.Crown.CrownEarned && !_passage.Host.Passage.RunIsOver)
            {
                return;
            }
            if (ReferenceEquals(running, _queued))
            {
                return;
            }
            _unbegunAsk = ask;
            _queued = StartAfterAsync(running, _passage, ask);
            // _entry now points at the chain, so TryStart and later presses treat it as the
            // running entry.
            _entry = _queued;
            return;
        }

        _unbegunAsk = ask;
        _entry = EnterPassageAsync(_passage, ownerAskedToStart: true, ask);
    }

    // Shut the owner's ask once its own run has begun, whatever it came to (Rams/30).
    private void AskBegun(object? ask)
    {
        // Called when the job is about to be handed to the host and again in the entry's finally,
        // so the mark clears even on refusal or failure.
        if (ask is not null && ReferenceEquals(_unbegunAsk, ask))
        {
            _unbegunAsk = null;
        }
    }

    /// <summary>
    /// Waits for the previous entry to end, ignoring any fault it raised, then runs a fresh
    /// owner-asked entry. Resuming on the captured context keeps the next entry on the context
    /// where the handlers touch these fields.
    /// </summary>
    private async Task StartAfterAsync(Task winding, PassageStep passage, object ask)
    {
        await winding.ConfigureAwait(ConfigureAwaitOptions.ContinueOnCapturedContext
            | ConfigureAwaitOptions.SuppressThrowing);
        if (_disposed)
        {
            return;
        }
        await EnterPassageAsync(passage, ownerAskedToStart: true, ask).ConfigureAwait(false);
    }

    /// <summary>
    /// Automatic entry when the passage step is shown. After an earlier entry, another is allowed
    /// only if that entry completed, the host reports a run left going and a record still exists.
    /// So revisiting the step re-attaches rather than starting anew.
    /// </summary>
    private void TryStart()
    {
        if (_passage is null || !ReferenceEquals(_wizard.CurrentStep, _passage))
        {
            return;
        }

        if (_entry is not null)
        {
            if (!_entry.IsCompleted || !_passage.Host.RunLeftGoing || _records?.Current is null)
            {
                return;
            }
        }

        _entry = EnterPassageAsync(_passage, ownerAskedToStart: false);
    }

    /// <summary>
    /// Marks the run under way and always ends by marking it either not followed or ended,
    /// depending on whether the host still has a run left going.
    /// </summary>
    private async Task EnterPassageAsync(
        PassageStep passage,
        bool ownerAskedToStart,
        object? ask = null)
    {
        // The hold is released when the method leaves, on every path including early returns and
        // exceptions.
        using var hold = _runInFlight?.Hold();
        passage.Host.Passage.RunUnderWay();

        try
        {
            var record = _records?.Current;
            // True means the record was dealt with (attached, blocked, cancelled or failed) and no
            // new run should start.
            if (record is not null && await TookUpAsync(passage, record, ownerAskedToStart).ConfigureAwait(true))
            {
                return;
            }

            if (_records?.IsUnreadable == true)
            {
                // An automatic entry always blocks here. An owner-asked entry blocks only the
                // first time. Example: the first press shows the reason and sets _unreadableSaid,
                // and the next press reaches SetAsideUnreadableRecordAsync.
                if (!ownerAskedToStart || !_unreadableSaid)
                {
                    _unreadableSaid = true;
                    passage.Host.Passage.Block(UnreadableRecordReason);
                    return;
                }

                if (!await SetAsideUnreadableRecordAsync(passage).ConfigureAwait(true))
                {
                    return;
                }

                // Re-read after setting aside, in case the store now yields a readable record to
                // take up.
                record = _records.Current;
                if (record is not null
                    && await TookUpAsync(passage, record, ownerAskedToStart).ConfigureAwait(true))
                {
                    return;
                }
            }

            await StartPassageAsync(passage, ask).ConfigureAwait(true);
        }
        finally
        {
            // Clears the owner's mark even when no job started, so later presses are not ignored
            // for good.
            AskBegun(ask);

            if (passage.Host.RunLeftGoing)
            {
                passage.Host.Passage.RunNotFollowed();
            }
            else
            {
                passage.Host.Passage.RunEnded();
            }
        }
    }

    /// <summary>
    /// Returns true only when the worker is known to be idle and the store set the record aside.
    /// Cancellation returns false silently; every other failure blocks with its reason.
    /// </summary>
    private async Task<bool> SetAsideUnreadableRecordAsync(PassageStep passage)
    {
        bool atWork;
        try
        {
            // With no in-flight tracker, the worker counts as idle.
            atWork = _runInFlight is not null && await _runInFlight.WorkerHoldsWorkAsync(_stopping).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception)
        {
            // An uncertain question reads as an affirmative one: setting the record
            // aside was never asked to be hurried (Spirit/37).
            atWork = true;
        }
        if (atWork)
        {
            passage.Host.Passage.Block(TrainerStillWorkingReason);
            return false;
        }

        if (_records?.SetAsideUnreadable() != true)
        {
            passage.Host.Passage.Block(CouldNotSetAsideReason);
            return false;
        }

        // Reset so a later unreadable record is announced again before being set aside.
        _unreadableSaid = false;
        return true;
    }

    /// <summary>
    /// Tries to resume the recorded run. It returns true, stopping the entry, when attached and
    /// still going, when declined for another likeness, or on cancellation or failure. Otherwise
    /// the record is cleared. An automatic entry then stops. An owner-asked entry goes on to start
    /// a new run only when the recorded run had Finished.
    /// </summary>
    private async Task<bool> TookUpAsync(PassageStep passage, PassageRecord record, bool ownerAskedToStart)
    {
        try
        {
            var (photographs, trigger, descriptor, baseModelKey, name, document) =
                await RecordedRunFiguresAsync(record).ConfigureAwait(true);

            if (IsAnotherLikeness(name))
            {
                // name is non-blank here, because IsAnotherLikeness is true only for a non-blank
                // recorded name.
                return await DeclineAnotherLikenessesRunAsync(
                    passage, record, name!.Trim(), document, ownerAskedToStart).ConfigureAwait(true);
            }

            // Read from the saved project, so the re-attached request carries the confirmations
            // the run began with.
            var ageConfirmed = await ReadAgeConfirmationsAsync(record.ProjectPath).ConfigureAwait(true);
            var attached = await passage.Host.ReAttachAsync(
                    record.JobId, BuildTrainingRequest(record.ProjectPath, record.RunStamp, ageConfirmed),
                    _likeness.Name, photographs, trigger, descriptor, baseModelKey, ownerAskedToStart,
                    record.CloudGpuProviderId, NamedOrNull(document?.ModelRecipeKey))
                .ConfigureAwait(true);

            if (attached == ReAttachState.Running && passage.Host.RunLeftGoing)
            {
                return true;
            }

            // Reached when re-attach did not leave a run going; the record no longer describes a
            // live run.
            _records?.Clear();

            return !ownerAskedToStart || attached != ReAttachState.Finished;
        }
        catch (OperationCanceledException)
        {
            // Treated as handled so nothing new starts during disposal.
            return true;
        }
        catch (Exception ex)
        {
            passage.Host.ReportStartFailure(ex);
            return true;
        }
    }

    // A committment inscribed for one likeness is never taken up under another's name and
    // Crown. An empty recorded name is unreadable, not a run under some other likeness — it
    // falls through to be read as itself.
    private bool IsAnotherLikeness(string? recordedLikeness)
        => !string.IsNullOrWhiteSpace(recordedLikeness)
           && _likeness.Name is { } ours
           && !string.IsNullOrWhiteSpace(ours)
           && !string.Equals(recordedLikeness.Trim(), ours.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// If the tracker says the other likeness's job is over, the finished run is recorded. On
    /// success the record is cleared and this likeness may start. If the end cannot be read, the
    /// first time blocks and remembers the job, and a second owner-asked entry for that job clears
    /// the record and starts. A job not known to be over, or no tracker, blocks with
    /// AnotherLikenessReason.
    /// </summary>
    private async Task<bool> DeclineAnotherLikenessesRunAsync(
        PassageStep passage, PassageRecord record, string recordedLikeness,
        LikenessProject? document, bool ownerAskedToStart)
    {
        if (_runInFlight is not null && await _runInFlight.IsOverAsync(record.JobId, _stopping).ConfigureAwait(true))
        {
            var ended = await passage.Host.RecordAFinishedRunAsync(
                record.JobId, record.ProjectPath, recordedLikeness,
                NamedOrNull(document?.Trigger), NamedOrNull(document?.SubjectDescriptor),
                NamedOrNull(document?.BaseModelKey), NamedOrNull(document?.ModelRecipeKey)).ConfigureAwait(true);
            if (ended is not null
                || (ownerAskedToStart && _unreadEndSaid == record.JobId))
            {
                _unreadEndSaid = null;
                _records?.Clear();
                return false;
            }

            _unreadEndSaid = record.JobId;
            passage.Host.Passage.Block(UnreadEndReason(recordedLikeness));
            return true;
        }

        passage.Host.Passage.Block(AnotherLikenessReason(recordedLikeness));
        return true;
    }

    /// <summary>
    /// Blank strings become null so the host receives no empty keys.
    /// </summary>
    private static string? NamedOrNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    internal static string UnreadEndReason(string recordedLikeness)
        => $"Training did not start. The last run here was for {recordedLikeness}, and it has ended, but "
           + "Calletec could not read how. Train again starts this likeness and leaves the files of that "
           + "run where they are.";

    internal static string AnotherLikenessReason(string recordedLikeness)
        => $"Training did not start. The last run here was for {recordedLikeness}, and it may still be "
           + "going. Train again once it has finished.";

    /// <summary>
    /// Takes figures from the recorded project. It falls back to the draft for zero included images
    /// or a blank trigger or descriptor.
    /// </summary>
    private async Task<(int Photographs, string Trigger, string Descriptor, string? BaseModelKey, string? Name,
        LikenessProject? Document)> RecordedRunFiguresAsync(PassageRecord record)
    {
        try
        {
            var document = LikenessProject.FromJson(
                await File.ReadAllTextAsync(record.ProjectPath).ConfigureAwait(true));
            var photographs = document.Images.Count(image => image.Include);
            return (
                photographs > 0 ? photographs : _draft.IncludedImages.Count,
                string.IsNullOrWhiteSpace(document.Trigger) ? _draft.Trigger : document.Trigger,
                string.IsNullOrWhiteSpace(document.SubjectDescriptor) ? _draft.Descriptor : document.SubjectDescriptor,
                document.BaseModelKey,
                document.Name,
                document);
        }
        catch (Exception)
        {
            // Null name here means IsAnotherLikeness is false, so the record is treated as this
            // likeness's own run.
            return (_draft.IncludedImages.Count, _draft.Trigger, _draft.Descriptor, null, null, null);
        }
    }

    /// <summary>
    /// Order matters: entitlement check, save the draft, compute the carried age confirmations
    /// against the saved file, write them back, then build the request and start. The owner's mark
    /// is cleared just before the host starts.
    /// </summary>
    private async Task StartPassageAsync(PassageStep passage, object? ask = null)
    {
        try
        {
            if (_entitlementGate is not null)
            {
                var gated = _entitlementGate.EvaluateJob("train-pipeline");
                if (!gated.IsAllowed)
                {
                    passage.Host.ReportStartFailure(new EntitlementRefusedException(gated));
                    return;
                }
            }

            // Saving first gives the project path that the request, the consent id and the
            // confirmations all depend on.
            var projectPath = await _documents.SaveAsync(_draft, _likeness.Name, _stopping).ConfigureAwait(true);

            // Snapshot of kept images, paired by index with the saved project's included images.
            var kept = _draft.IncludedImages.ToArray();
            _stopping.ThrowIfCancellationRequested();
            var confirmed = await CarriedAgeConfirmationsAsync(
                    projectPath, kept, _runAsked?.AgeConfirmedPhotographs, _stopping)
                .ConfigureAwait(true);
            RememberAgeConfirmations(projectPath, confirmed);

            var begunUtc = TimeProvider.System.GetUtcNow();
            var request = BuildTrainingRequest(projectPath, RunStamp(begunUtc), confirmed);

            AskBegun(ask);

            await passage.Host.StartAsync(
                    request,
                    _likeness.Name,
                    _draft.IncludedImages.Count,
                    BuildPlan(),
                    _draft.Trigger,
                    _draft.Descriptor,
                    _draft.BaseModel.Key,
                    Calletec.Core.ModelChoice.ImageRecipeKeys.PinnedKey(_draft.ModelRecipeKey, _draft.BaseModel))
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Disposal is underway: nothing to record against a spirit about to be left unwatched (Mobius/31).
        }
        catch (Exception ex)
        {
            passage.Host.ReportStartFailure(ex);
        }
    }

    /// <summary>
    /// Plan figures are optional; a planning failure gives null rather than stopping the start.
    /// </summary>
    private PassagePlan? BuildPlan()
    {
        try
        {
            var plan = _draft.PlanTraining(_draft.FreeVramMb, null);
            return new PassagePlan(plan.EstMinutes, plan.TotalSteps);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string RunStamp(DateTimeOffset begunUtc) => TrainingRunStamp.Mint(begunUtc);

    /// <summary>
    /// Keeps only confirmations for images shown to match what will be trained. It returns none
    /// when nothing was confirmed, the project can't be read, included counts differ, or a prepared
    /// path differs from the trained path. Otherwise an image carries if its trained or screened
    /// hash is confirmed, and the trained hash is kept.
    /// </summary>
    internal static Task<IReadOnlySet<string>> CarriedAgeConfirmationsAsync(
        string projectPath,
        IReadOnlyList<DraftImage> kept,
        IReadOnlySet<string>? confirmed,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);
        ArgumentNullException.ThrowIfNull(kept);
        IReadOnlySet<string> none = new HashSet<string>(StringComparer.Ordinal);
        if (confirmed is null || confirmed.Count == 0)
        {
            return Task.FromResult(none);
        }

        // Reading and hashing run off the calling thread; the token cancels both.
        return Task.Run(async () =>
        {
            LikenessProject project;
            try
            {
                var json = await File.ReadAllTextAsync(projectPath, cancellationToken).ConfigureAwait(false);
                project = LikenessProject.FromJson(json);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
            {
                return none;
            }

            var trained = project.Images.Where(image => image.Include).ToArray();
            // Example: three kept images against two included ones returns none, because pairing
            // by index would no longer line up.
            if (trained.Length != kept.Count)
            {
                return none;
            }

            var carried = new HashSet<string>(StringComparer.Ordinal);
            for (var index = 0; index < kept.Count; index++)
            {
                // The screened file is the prepared copy when one exists, else the analysed
                // original.
                var screened = kept[index].PreparedPath ?? kept[index].Analysis.Path;
                var trainedOn = ProjectImagePaths.Resolve(project, trained[index].Path);
                if (kept[index].PreparedPath is { } preparedPath
                    && !string.Equals(trainedOn, preparedPath, HostPaths.Comparison))
                {
                    return none;
                }

                var screenedHash = await Sha256OrNullAsync(screened, cancellationToken).ConfigureAwait(false);
                // Hashed only once when both paths name the same file.
                var trainedHash = string.Equals(trainedOn, screened, HostPaths.Comparison)
                    ? screenedHash
                    : await Sha256OrNullAsync(trainedOn, cancellationToken).ConfigureAwait(false);

                // An unreadable trained file never carries, even if the screened hash matched.
                if (trainedHash is not null && (confirmed.Contains(trainedHash)
                    || (screenedHash is not null && confirmed.Contains(screenedHash))))
                {
                    carried.Add(trainedHash);
                }
            }

            return (IReadOnlySet<string>)carried;
        }, cancellationToken);
    }

    /// <summary>
    /// Stores the carried set in AgeConfirmedPhotographs, or null when it is empty. The write is
    /// skipped when the stored value already matches. Listed read and parse failures are swallowed.
    /// </summary>
    private static void RememberAgeConfirmations(string projectPath, IReadOnlySet<string> confirmed)
    {
        try
        {
            var recorded = confirmed.Count == 0 ? null : AgeScreenGate.FormatConfirmed(confirmed);
            var current = LikenessProject.FromJson(File.ReadAllText(projectPath));
            if (string.Equals(current.AgeConfirmedPhotographs, recorded, StringComparison.Ordinal))
            {
                return;
            }

            var plan = (current with { AgeConfirmedPhotographs = recorded })
                .PlanSave(projectPath, TimeProvider.System.GetUtcNow());
            AtomicTextFile.Replace(plan.FinalPath, plan.Contents);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            // Decisions record nothing the run depends on — worst is a question asked again upon the next begin.
        }
    }

    /// <summary>
    /// Stored set for re-attach. An unreadable or unparsable file gives an empty set, so the
    /// request then carries no confirmations.
    /// </summary>
    private static async Task<IReadOnlySet<string>> ReadAgeConfirmationsAsync(string projectPath)
    {
        try
        {
            var json = await File.ReadAllTextAsync(projectPath).ConfigureAwait(false);
            return AgeScreenGate.ParseConfirmed(LikenessProject.FromJson(json).AgeConfirmedPhotographs);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the file, the form compared against the confirmed set; null on IO
    /// or access errors.
    /// </summary>
    private static async Task<string?> Sha256OrNullAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = File.OpenRead(path);
            var digest = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            return Convert.ToHexStringLower(digest);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cannot vouch for the file: no ownership confirmation carries upon bytes it could not read.
            return null;
        }
    }

    /// <summary>
    /// Always sets the project path. ageConfirmedPhotographs, runStamp, freeVramMb and
    /// picturedConsentLikenessId are set only when present and non-blank. The consent id comes from
    /// the project first, then the draft. Any agreement from the run-asked source is applied last.
    /// </summary>
    private JobRequest BuildTrainingRequest(
        string projectPath, string runStamp, IReadOnlySet<string>? ageConfirmed = null)
    {
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["project"] = projectPath,
        };

        if (ageConfirmed is not null && ageConfirmed.Count > 0)
        {
            var confirmedValue = AgeScreenGate.FormatConfirmed(ageConfirmed);
            if (confirmedValue is not null)
            {
                parameters["ageConfirmedPhotographs"] = confirmedValue;
            }
        }

        if (!string.IsNullOrWhiteSpace(runStamp))
        {
            parameters["runStamp"] = runStamp;
        }

        if (_draft.FreeVramMb is { } freeVramMb)
        {
            // Invariant culture keeps the number's text the same on every locale.
            parameters["freeVramMb"] = freeVramMb.ToString(CultureInfo.InvariantCulture);
        }

        var consentLikenessId = PicturedConsentEnforcement.ProjectLikenessId(projectPath) ?? _draft.LikenessId;
        if (!string.IsNullOrWhiteSpace(consentLikenessId))
        {
            parameters["picturedConsentLikenessId"] = consentLikenessId;
        }

        var request = new JobRequest("train-pipeline")
        {
            Parameters = parameters,
        };

        return _runAsked?.Agreement is { } agreement
            ? Calletec.Infrastructure.Transport.TrainingRoadParameters.WithAgreement(request, agreement)
            : request;
    }

    /// <summary>
    /// Repeat calls do nothing. Handlers are unhooked before the shared token is cancelled. Entries
    /// caught mid-await then end through their cancellation catches.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _wizard.PropertyChanged -= OnWizardPropertyChanged;
        if (_runAsked is not null)
        {
            _runAsked.Changed -= OnRunAskedChanged;
        }
        if (_passage is not null)
        {
            _passage.Host.RunAgainRequested -= OnTrainAgainPressed;
        }
        _lifetime.Cancel();
        _lifetime.Dispose();
        _disposed = true;
    }
}

/// <summary>
/// An error text counts as out of memory when it contains any listed phrase, ignoring case; null
/// never does.
/// </summary>
public static class PassageError
{
    private static readonly string[] OomSignatures =
    [
        "out of memory",
        "outofmemoryerror",
        "cuda oom",
        "gpu memory",
    ];

    public static bool IsOutOfMemory(string? error)
    {
        return error is not null
            && OomSignatures.Any(sig => error.Contains(sig, StringComparison.OrdinalIgnoreCase));
    }
}
