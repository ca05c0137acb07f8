/*
 * Gathers photographs into a draft set, prepares the ones that newly join it, and turns the counts
 * into the sentences the screen shows. AbsorbAsync is the entry point: it clears every earlier
 * notice, merges the arrivals by path, hands the joined paths to the preparer under a stoppable
 * read, curates the set and then composes the arrival reply. IsImporting stays true for the whole
 * of that path and gates the advice, estimate and preparing lines. Preparation progress is posted
 * through the dispatcher before it touches any property. The static Compose methods only format
 * counts, using invariant culture, and each can be called on its own.
 */
using System.Diagnostics;
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;

using DradeDor.Ceremony.Passage;
using DradeDor.Diagnostics;
using DradeDor.Licensing;
using DradeDor.Navigation;
using DradeDor.Sections.NewLikeness.WindowRecording;
using DradeDor.Sections.Work;
using DradeDor.Wizard;
using Calletec.Infrastructure.Processes;

using DradeDor.Viewer;
using DradeDor.Wizard.Steps;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
///     The face of starting a new likeness: gather the photographs into the set, prepare what
///     arrives, and report what each arrival did to the set.
/// </summary>
public sealed partial class NewLikenessViewModel : ObservableObject, ICalletecCloudTrainWatch, IDisposable, INamesItsTab, IScreenWithSteps, IWindowRecordingHost
{
    /// <summary>Whether the advice is shown: only once there are photographs and none are being read.</summary>
    public bool ShowAdvice => HasPhotographs && !IsImporting;

    /// <summary>Whether the "Drag photographs here" invitation is shown: only while the set is empty.</summary>
    public bool ShowInvitation => !HasPhotographs;

    /// <summary>The readiness advice for the current set.</summary>
    public ReadinessSummaryViewModel? Advice { get; private set; }

    /// <summary>What the set is short of, in words.</summary>
    public string? ShortfallAdvice { get; private set; }

    /// <summary>The arrival, preparation and refusal lines, joined into one reply.</summary>
    public string? ReplyLine => ComposeReplyLine(ArrivalNotice, PreparationNotice, ChoiceRefusal);

    /// <summary>Joins the non-blank lines, trimmed, with a space; null when none has anything to say.</summary>
    internal static string? ComposeReplyLine(string? arrival, string? preparation, string? refusal)
    {
        // Null, empty and whitespace-only lines are dropped before trimming, which is why the
        // null-forgiving operator holds; the order stays arrival, preparation, refusal. Example:
        // ("Added 3. ", null, "  ") becomes "Added 3.".
        string[] replies = new[] { arrival, preparation, refusal }
            .Where(reply => !string.IsNullOrWhiteSpace(reply))
            .Select(reply => reply!.Trim())
            .ToArray();
        // No surviving line gives null rather than an empty string, so the view can hide the reply
        // entirely.
        if (replies.Length != 0)
        {
            return string.Join(' ', replies);
        }

        return null;
    }

    /// <summary>Whether the note about where training runs is shown in line.</summary>
    public bool ShowWhereTrainingRunsNoteInline => WhereTrainingRunsNote is not null;

    /// <summary>Whether the cloud-GPU setup line is shown.</summary>
    public bool ShowCloudGpuSetupLine => OffersCloudGpuSetup && !HidesCloudDoorWhileUnavailable;

    /// <summary>Whether the line offering to install the local models is shown.</summary>
    public bool ShowInstallModelsLine => LocalModelsAreStillDue;

    /// <summary>Whether the install-models line stands as its own bar, there being no "train on" row.</summary>
    public bool ShowsInstallModelsBar => ShowInstallModelsLine && !HasWhereTrainingRunsOptions;

    /// <summary>Whether the cloud-GPU setup line stands as its own bar, there being no "train on" row.</summary>
    public bool ShowsCloudGpuSetupBar => ShowCloudGpuSetupLine && !HasWhereTrainingRunsOptions;

    /// <summary>
    /// These five properties are computed and have no setters, so nothing raises their changes
    /// automatically; this must be called whenever a value they read changes, or the view keeps
    /// stale lines.
    /// </summary>
    private void RaiseTheTrainStepLines()
    {
        OnPropertyChanged(nameof(ShowWhereTrainingRunsNoteInline));
        OnPropertyChanged(nameof(ShowCloudGpuSetupLine));
        OnPropertyChanged(nameof(ShowInstallModelsLine));
        OnPropertyChanged(nameof(ShowsInstallModelsBar));
        OnPropertyChanged(nameof(ShowsCloudGpuSetupBar));
    }

    /// <summary>How many photographs lie below the visible rows; null when none do.</summary>
    public string? MoreBelowLine { get; private set; }

    /// <summary>Records how many rows the list shows and how far it is scrolled.</summary>
    internal void ReportRowCapacity(int? capacity, int scrolledPast = 0)
    {
        // A negative offset is clamped to zero before the comparison, so -3 and 0 count as the
        // same position.
        int past = Math.Max(0, scrolledPast);
        // An unchanged capacity and offset return early, so repeated layout reports do no work.
        if (_rowCapacity == capacity && _scrolledPast == past)
        {
            return;
        }

        _rowCapacity = capacity;
        _scrolledPast = past;
        RecomposeMoreBelow();
    }

    private void RecomposeMoreBelow()
    {
        // The tile count is read now, while the capacity and offset are the ones from the last
        // ReportRowCapacity call.
        string? line = ComposeMoreBelow(Tiles.Count, _rowCapacity, _scrolledPast);
        // The change is raised only when the text really differs; null equals null under this
        // comparison.
        if (string.Equals(line, MoreBelowLine, StringComparison.Ordinal))
        {
            return;
        }

        MoreBelowLine = line;
        OnPropertyChanged(nameof(MoreBelowLine));
    }

    /// <summary>
    ///     The "N more below" line for <paramref name="drawn" /> photographs when
    ///     <paramref name="visible" /> rows show; null when the capacity is unknown or nothing is hidden.
    /// </summary>
    internal static string? ComposeMoreBelow(int drawn, int? visible, int scrolledPast = 0)
    {
        // An unknown capacity, an empty list or zero visible rows all give no line.
        if (visible is not int shown || drawn <= 0 || shown == 0)
        {
            return null;
        }

        // Example: 20 drawn, 4 scrolled past and 10 shown leave 6, which gives "6 more below";
        // with 10 scrolled past, below is 0 and the result is null.
        int below = drawn - Math.Max(0, scrolledPast) - shown;
        return below > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{below} more below")
            : null;
    }

    /// <summary>What the set is short of — missing photographs, nothing usable, or fewer than the target.</summary>
    /// <param name="accepted">How many photographs will train.</param>
    /// <param name="onScreen">How many photographs the set shows.</param>
    /// <param name="missing">How many of those are no longer on this computer.</param>
    /// <param name="target">How many photographs make a strong likeness.</param>
    internal static string? ComposeShortfallAdvice(int accepted, int onScreen, int missing, int target)
    {
        // When every photograph on screen is missing, that is the whole message and no training
        // advice follows. The missing > 0 test keeps an empty set (0 >= 0) out of this branch.
        // Example: 3 on screen, 3 missing gives "These 3 photographs…".
        if (missing > 0 && missing >= onScreen)
        {
            return onScreen == 1
                ? "This photograph is no longer on this computer. Choose its folder again to bring it back, or remove it."
                : string.Create(CultureInfo.InvariantCulture, $"These {onScreen} photographs are no longer on this computer. {MissingRemedyMany}");
        }

        // Zero or negative gives no sentence; Join below drops the null.
        string? missingLine = missing switch
        {
            <= 0 => null,
            1 => "1 photograph is no longer on this computer.",
            _ => string.Create(CultureInfo.InvariantCulture, $"{missing} photographs are no longer on this computer."),
        };

        // Some photographs are shown but none will train: the message says so, then gives the
        // missing line, then the remedy.
        if (accepted == 0 && onScreen > 0)
        {
            string nothingLine = onScreen == 1
                ? "Calletec found nothing to train on in this photograph."
                : string.Create(CultureInfo.InvariantCulture, $"Calletec found nothing to train on among these {onScreen}.");
            return Join(nothingLine, missingLine, NothingUsableRemedy);
        }

        // At or above target only the missing line is left, which may be null, so a full set with
        // nothing missing gets no advice.
        if (accepted >= target)
        {
            return missingLine;
        }

        // Example: accepted 5, target 15, missing 1 gives "1 photograph is no longer on this
        // computer. 15 photographs would make a stronger likeness." An empty set (accepted 0,
        // onScreen 0) gets only the countless form.
        string moreLine = accepted != 0
            ? string.Create(CultureInfo.InvariantCulture, $"{target} photographs would make a stronger likeness.")
            : "More photographs would make a stronger likeness.";
        return Join(missingLine, moreLine);
    }

    /// <summary>Whether a warning says one of the framings is below its target.</summary>
    internal static bool IsFramingBelowTargetWarning(string warning) =>
        warning.StartsWith("Close-ups are below target:", StringComparison.Ordinal)
        || warning.StartsWith("Medium shots are below target:", StringComparison.Ordinal)
        || warning.StartsWith("Full-body shots are below target:", StringComparison.Ordinal);

    /// <summary>Adds to a below-target warning what starting now would mean, unless it already says so.</summary>
    internal static string ClarifyStartConsequence(string warning)
    {
        // A null warning throws here rather than failing on StartsWith.
        ArgumentNullException.ThrowIfNull(warning);
        // Only full-body and medium warnings gain a consequence, and close-ups come back
        // unchanged. The Contains test makes a second call add nothing. TrimEnd removes every
        // trailing period, so exactly one period separates the added sentence.
        if (warning.StartsWith("Full-body shots are below target:", StringComparison.Ordinal)
            && !warning.Contains(FullBodyStartConsequence, StringComparison.Ordinal))
        {
            return warning.TrimEnd('.') + ". " + FullBodyStartConsequence;
        }

        if (warning.StartsWith("Medium shots are below target:", StringComparison.Ordinal)
            && !warning.Contains(MediumStartConsequence, StringComparison.Ordinal))
        {
            return warning.TrimEnd('.') + ". " + MediumStartConsequence;
        }

        return warning;
    }

    /// <summary>
    /// Null and empty entries are skipped but whitespace-only ones are kept, unlike
    /// ComposeReplyLine.
    /// </summary>
    private static string Join(params string?[] sentences) =>
        string.Join(' ', sentences.Where(sentence => !string.IsNullOrEmpty(sentence)));

    /// <summary>The notice for an arrival of which none will train.</summary>
    internal string? ArrivalRefusal { get; private set; }

    /// <summary>
    ///     What the ordinary arrival notice reports about a drop — how many of the arrivals will
    ///     train, and how many of the selection were already in the set.
    /// </summary>
    /// <param name="trained">How many of the arrivals will train.</param>
    /// <param name="arrived">How many photographs joined the set.</param>
    /// <param name="offered">How many photographs were selected.</param>
    internal static string? ComposeArrivalNotice(int trained, int arrived, int offered)
    {
        // Zero or negative arrivals give no notice at all.
        if (arrived <= 0)
        {
            // No notice for a drag that delivered nothing.
            return null;
        }

        // How many of the selection were already in the set.
        int already = Math.Max(0, offered - arrived);

        // The arms are tried from top to bottom. Example: offered 5, arrived 3, trained 3 makes
        // already 2, which reaches the trained >= arrived arm and gives "Calletec added 3
        // photographs to this set and will train on all of them." Offered 4, arrived 4, trained 2
        // falls through to "Calletec will train on 2 of the 4 selected photographs." Offered below
        // arrived clamps already to 0.
        return (arrived, trained) switch
        {
            (1, >= 1) when already <= 0 => "Calletec will train on this photograph.",
            (1, >= 1) => $"{already} of the selected photographs were already in this set. Calletec added " +
                      "this photograph and will train on it.",
            (1, 0) => already > 0
                      ? ComposeNoneTrainArrival(1, already)
                      : "Calletec added this photograph to this set. It will not train on it.",
            _ when trained >= arrived => already > 0
                ? $"Calletec added {arrived} photographs to this set and will train on all of them."
                : $"Calletec will train on all {arrived} selected photographs.",
            _ when trained == 0 => ComposeNoneTrainArrival(arrived, already),
            _ => $"Calletec will train on {trained} of the {arrived} selected photographs.",
        };
    }

    /// <summary>
    /// The singular and plural wordings are chosen only when some of the selection were duplicates;
    /// with none, the plural "all N" wording is used.
    /// </summary>
    private static string ComposeNoneTrainArrival(int arrived, int already)
    {
        if (already > 0)
        {
            return arrived != 1
                ? string.Create(CultureInfo.InvariantCulture, $"{already} of the selected photographs were already in this set. Calletec added {arrived} and will not train on any of them.")
                : string.Create(CultureInfo.InvariantCulture, $"{already} of the selected photographs were already in this set. Calletec added 1 and will not train on it.");
        }

        // Reached only when nothing in the selection was already in the set.
        return string.Create(CultureInfo.InvariantCulture, $"Calletec added all {arrived} to this set. It will not train on any of them.");
    }

    /// <summary>
    ///     The line that reports the current import — null except while
    ///     <see cref="IsImporting" /> is true.
    /// </summary>
    public string? PreparingLine => IsImporting
        ? PreparingNotice
        : null;

    /// <summary>The shortened form of <see cref="PreparingLine" />.</summary>
    public string? PreparingLineShort => IsImporting
        ? PreparingNoticeShort
        : null;

    /// <summary>
    ///     Whether the estimate line is on offer: only when there is an estimate, and only while no
    ///     import is reading and no plan is in flight.
    /// </summary>
    public bool ShowEstimate => !IsImporting && !IsRunInFlight && Estimate is not null;

    /// <summary>
    ///     Whether the line naming the current import's percentage is on offer — only once the
    ///     import has carried a real figure, so the pass's opening beat shows no "0%".
    /// </summary>
    public bool ImportHasFigure => ImportPercent > 0;

    /// <summary>The line naming what is on its way, for the count in <see cref="ArrivingCount" />.</summary>
    public string? ArrivingLine => ComposeArrivingLine(ArrivingCount);

    /// <summary>
    ///     What the busy placeholder says while Calletec is examining — names the count when the
    ///     engine has reported it, and falls back to the countless form otherwise.
    /// </summary>
    internal static string ComposeArrivingLine(int? count) => count is int counted && counted > 1
        ? $"{count} photographs on the way."
        : count == 1
            ? "1 photograph on the way."
            : ArrivingUncountedLine;

    /// <summary>
    ///     What the chrome's busy status says while Calletec is examining — with the count when more
    ///     than one is held, bare when it is not.
    /// </summary>
    internal static string ComposeExaminingPhrase(int? count) => count is int counted && counted > 1
        ? $"Examining {count} photographs."
        : ExaminingPhrase;

    /// <summary>The current import's progress, rounded to a whole percentage.</summary>
    public string? ImportReading => $"{Math.Round(ImportPercent):0}%";

    /// <summary>The busy line while a photograph is fetched from <paramref name="address" />.</summary>
    internal static string ComposeFetchingPhrase(Uri address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Only the address's host is named, never the full address.
        return string.Create(CultureInfo.InvariantCulture, $"Fetching the photograph from {address.Host}.");
    }

    /// <summary>The line for a fetch from <paramref name="address" /> that failed.</summary>
    internal static string ComposeFetchFailure(Uri address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Names the host, then the shared fetch remedy.
        return string.Create(CultureInfo.InvariantCulture, $"Calletec could not fetch the photograph from {address.Host}. {FetchRemedy}");
    }

    /// <summary>The line for a fetch that arrived but was refused; null for any other verdict.</summary>
    internal static string? ComposeFetchOutcome(Uri address, FetchVerdict verdict)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Every other verdict, success included, returns null, so the caller shows no refusal line
        // for it.
        return verdict switch
        {
            FetchVerdict.NotAPhotograph => string.Create(CultureInfo.InvariantCulture, $"What arrived from {address.Host} is not a photograph Calletec reads. {FetchRemedy}"),
            FetchVerdict.TooLarge => string.Create(CultureInfo.InvariantCulture, $"The photograph at {address.Host} is larger than Calletec fetches. {FetchRemedy}"),
            _ => null,
        };
    }

    /// <summary>Adds the photographs to the set and prepares the ones that joined it.</summary>
    internal async Task AbsorbAsync(IReadOnlyList<DraftImage> photographs)
    {
        // A null list throws before IsImporting is set, so the flag never flips for it.
        ArgumentNullException.ThrowIfNull(photographs);
        // The flag covers the whole absorb, and the finally clears it even if AbsorbCoreAsync
        // throws, so the advice and estimate lines come back.
        IsImporting = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property changes that
            // follow happen there.
            await AbsorbCoreAsync(photographs).ConfigureAwait(true);
        }
        finally
        {
            IsImporting = false;
        }
    }

    private async Task AbsorbCoreAsync(IReadOnlyList<DraftImage> photographs)
    {
        // Every notice from the previous arrival is cleared first, so one drop's reply never mixes
        // with the last one's.
        ImportFailure = null;
        ImportOutcome = null;
        SmallArrivalNotice = null;
        _arrivalLead = null;
        ArrivalNotice = null;
        PreparationNotice = null;
        ArrivalRefusal = null;
        ChoiceRefusal = null;
        SweepAsked = null;

        // This is captured before anything is added. It decides both whether the step is recorded
        // and whether an arrival notice follows: a first drop into an empty set gets no arrival
        // notice, only the small-arrival and preparation notices.
        bool hadASetAlready = _draft.Images.Count > 0;
        if (!hadASetAlready)
        {
            RecordTheStep();
        }

        // Paths are indexed with PathComparer. Because later arrivals are added to this index, a
        // path repeated within the same drop is caught too.
        Dictionary<string, DraftImage> held = new(PathComparer);
        foreach (DraftImage image in _draft.Images)
        {
            held[image.Evaluation.Path] = image;
        }

        int added = 0;
        HashSet<string> joined = new(PathComparer);
        List<string> small = [];
        List<string> soft = [];
        // Adds and removes happen inside the DeferChanges scope, which is disposed even if a step
        // throws.
        using (_draft.DeferChanges())
        {
            foreach (DraftImage photograph in photographs)
            {
                string path = photograph.Evaluation.Path;
                // A duplicate path is skipped unless the held copy is missing; in that case the
                // new arrival replaces it and counts as added.
                if (held.TryGetValue(path, out DraftImage? existing))
                {
                    // A photograph already in the set stays, unless its file has gone missing.
                    if (!existing.IsMissing)
                    {
                        continue;
                    }

                    _draft.RemoveImage(existing);
                }

                _draft.AddImage(photograph);
                held[path] = photograph;
                joined.Add(path);
                added++;
                // Each arrival lands in at most one list, small being checked first, and only the
                // leaf of its path is kept.
                if (ArrivedSmall(photograph))
                {
                    small.Add(PathLeaf.Of(path));
                }
                else if (ArrivedSoft(photograph))
                {
                    soft.Add(PathLeaf.Of(path));
                }
            }
        }

        // With nothing added, preparation and curation are skipped. The message tells an empty
        // drop apart from one made up entirely of duplicates.
        if (added == 0)
        {
            ImportOutcome = photographs.Count == 0
                ? "No photographs arrived."
                : "Every photograph that arrived is already in this set.";
            return;
        }

        SmallArrivalNotice = ComposeSmallArrivalNotice(small, soft);
        _arrivalRider = SmallArrivalNotice;
        // Without a preparer, or after disposal, preparation is skipped; the photographs stay
        // added and curation still runs.
        if (_preparer is not null && !_disposed)
        {
            await PrepareArrivalAsync(joined).ConfigureAwait(true);
        }

        // Curation runs before the training count below, so WillTrain reflects the curated set.
        CurateBestSet();
        if (hadASetAlready)
        {
            // Only this drop's joined paths are counted. joined.Count stands for the arrivals, so
            // a replaced missing photograph counts as one.
            int training = _draft.Images.Count(image => joined.Contains(image.Path) && image.WillTrain);
            string? notice = ComposeArrivalNotice(training, joined.Count, photographs.Count);
            // None of the arrivals will train: the notice goes to ArrivalRefusal, and
            // ArrivalNotice stays null.
            if (training == 0)
            {
                ArrivalRefusal = notice;
            }
            else
            {
                // The already figure is the selection minus the distinct joined paths. Example: 3
                // photographs with one path given twice and none held give joined 2 and already 1.
                // The likeness id is stored so the notice can be dropped after a switch.
                _arrivalLead = ComposeArrivalLead(joined.Count, Math.Max(0, photographs.Count - joined.Count));
                _arrivalLeadFor = _identities?.Current?.Id;
                RecomposeArrivalTally();
            }
        }
    }

    /// <summary>The opening of the arrival notice — how many were added, and how many were already in the set.</summary>
    internal static string? ComposeArrivalLead(int arrived, int already)
    {
        // Example: (2, 1) gives "1 of the selected photographs were already in this set. Calletec
        // added 2 photographs."
        if (arrived <= 0)
        {
            return null;
        }

        string added = arrived != 1
            ? string.Create(CultureInfo.InvariantCulture, $"Calletec added {arrived} photographs.")
            : "Calletec added this photograph.";
        if (already <= 0)
        {
            return added;
        }

        return string.Create(CultureInfo.InvariantCulture, $"{already} of the selected photographs were already in this set. {added}");
    }

    /// <summary>
    ///     The sentence naming how many of the set will train, "the one photograph in this set" for a
    ///     set of one so the singular reads naturally rather than as a count.
    /// </summary>
    /// <param name="training">How many of the set will train — clamped to <paramref name="inSet"/>.</param>
    /// <param name="inSet">How many photographs the set holds.</param>
    internal static string? ComposeSetTally(int training, int inSet)
    {
        // An empty set gets no tally sentence.
        if (inSet <= 0)
        {
            return null;
        }

        // Example: training 7 with 5 in the set is treated as all 5, and a negative count as none.
        int clamped = Math.Clamp(training, 0, inSet);

        // inSet is not zero — the guard above.
        string? whichOne = inSet == 1
            ? "the one photograph in this set"
            : $"the {inSet} in this set";
        if (clamped == 0)
        {
            return inSet == 1
                ? "It will not train on the one photograph in this set."
                : $"It will not train on any of {whichOne}.";
        }

        if (clamped == inSet)
        {
            return inSet == 1
                ? $"It will train on {whichOne}."
                : $"It will train on all {inSet} in this set.";
        }

        // Example: training 3 of 5 gives "It will train on 3 of the 5 in this set."
        return $"It will train on {clamped} of {whichOne}.";
    }

    private void RecomposeArrivalTally()
    {
        // A lead exists only after an arrival into an existing set where some of the arrivals will
        // train.
        if (_arrivalLead is null)
        {
            return;
        }

        // The notice belongs to the likeness it was made for, and only while the set holds what was added.
        if (SetAddedCount == 0
            || !string.Equals(_identities?.Current?.Id, _arrivalLeadFor, StringComparison.OrdinalIgnoreCase))
        {
            // The lead is cleared as well as the notice, so a later recompose cannot bring back a
            // notice that belonged to a different likeness.
            _arrivalLead = null;
            ArrivalNotice = null;
            return;
        }

        // SetCount is passed as the training figure and SetAddedCount as the set size in the
        // sentence.
        string? tally = ComposeSetTally(SetCount, SetAddedCount);
        // Without a tally the lead stands alone.
        ArrivalNotice = tally is null ? _arrivalLead : _arrivalLead + " " + tally;
    }

    private async Task PrepareArrivalAsync(IReadOnlyCollection<string> arrived)
    {
        // This stays true on return; AbsorbAsync's finally is what clears it.
        IsImporting = true;
        // Paired with LeavePhase in the finally, so the phase ends even if preparation throws.
        EnterPhase(PreparingPhrase);

        // A pass that never fires a step is a real outcome — it starts at zero. A stale figure from
        // an earlier pass would be worse: it would read as progress the pass has not made.
        ImportPercent = 0;

        // Each progress step is posted through the dispatcher instead of being applied where it is
        // reported, so ImportPercent and ImportMessage are set there.
        SynchronousProgress<PreparationStep> progress = new(step =>
            _dispatcher.Post(() => ApplyPreparationProgress(step)));

        // The arrivals are prepared, along with whatever earlier passes left unprepared.
        _unprepared.UnionWith(arrived);

        // The first pass also takes in the photographs the draft already held.
        if (!_draftAsFoundHasBeenOffered)
        {
            // The flag is set before the loop, so the draft's earlier photographs join the pending
            // set only once in this view model's life.
            _draftAsFoundHasBeenOffered = true;
            foreach (DraftImage image in _draft.Images)
            {
                _unprepared.Add(image.Path);
            }
        }

        using Activity? prepareWait = NewLikenessTelemetry.StartWait(
            "newlikeness.prepare",
            _unprepared.Count);

        // Paired with EndStoppableRead in the finally; the token is how a stop reaches the
        // preparer.
        CancellationToken stop = BeginStoppableRead();
        try
        {
            // Permissions are worked out anew on each pass from the current entitlements and
            // fixer.
            PreparationPermissions permissions =
                PreparationPermissions.For(_entitlements, _fixer);
            PreparationOutcome outcome = await _preparer
                .PrepareAsync(
                    _draft,
                    permissions,
                    PreparationScope.Of(_unprepared),
                    progress,
                    stop)
                .ConfigureAwait(true);
            // The notice is composed before the stop check, so a stopped pass still reports what
            // it repaired, cropped or declined.
            PreparationNotice =
                DatasetPreparer.DescribeArrivalPass(outcome.Repaired, outcome.Cropped, outcome.Declined);
            // On a stop, the pending set is kept, so the next pass retries those paths along with
            // its own arrivals.
            if (stop.IsCancellationRequested)
            {
                ImportOutcome = PreparationStoppedPhrase;
                return;
            }

            // The pending set is cleared only after a pass that finished without a stop.
            _unprepared.Clear();
        }
        catch (DatasetPreparationException failure)
        {
            // A failure also keeps the pending set and reports the partial outcome carried by the
            // exception. Other exception types are not caught here; they pass through the finally.
            PreparationNotice =
                DatasetPreparer.DescribeArrivalPass(failure.Outcome.Repaired, failure.Outcome.Cropped, failure.Outcome.Declined);
            RememberPreparationFailure(failure);
        }
        finally
        {
            EndStoppableRead();
            // Reset so the next pass opens at zero rather than showing this pass's figure.
            ImportPercent = 0;
            LeavePhase();
        }
    }

    /// <summary>Shows the owner why preparation failed and writes the cause to the technical record.</summary>
    private void RememberPreparationFailure(DatasetPreparationException failure)
    {
        // The helper is given a general reason and a drive-full reason; the text it returns is
        // what the owner sees.
        string reason = DatasetFixService.OwnerReasonFor(
            failure,
            "Calletec could not finish preparing your photographs. Your photographs are unchanged, and nothing left this machine.",
            PreparationDriveFullReason);
        ImportFailure = reason;
        // The inner exception is preferred as the recorded cause when there is one.
        Exception cause = failure.InnerException ?? failure;
        ITechnicalRecord? record = _technicalRecord;
        // Without a technical record the owner still sees the reason; nothing is written.
        if (record is null)
        {
            return;
        }

        IReadOnlyList<string> lines;
        // The cause is added only when its message differs from the reason, so the same sentence
        // is not written twice.
        if (!string.Equals(reason, cause.Message, StringComparison.Ordinal))
        {
            lines = [reason, cause.GetType().Name + ": " + cause.Message];
        }
        else
        {
            lines = [reason];
        }

        // Written under the "prepare" heading.
        record.Write("prepare", lines);
    }

    /// <summary>Installs a preparation step's percentage and, when it names one, what it touched.</summary>
    private void ApplyPreparationProgress(PreparationStep step)
    {
        // Clamped to 0–100.
        ImportPercent = Math.Clamp(step.Percent, 0.0, 100.0);
        // A step without a message leaves the previous ImportMessage in place, so a step that
        // carries only a percentage keeps the last thing it named.
        if (!string.IsNullOrEmpty(step.Message))
        {
            ImportMessage = Compose(step.Message);
        }
    }

    /// <summary>Whether the ticks can be reset to Calletec's own picks: only when they differ and no import is reading.</summary>
    public bool CanResetToCalletecsPicks => !IsImporting && _ticksDifferFromPicks;
}
