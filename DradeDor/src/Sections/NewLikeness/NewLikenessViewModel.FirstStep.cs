/*
 * Runs the first step of making a likeness. It holds the part choice as cards whose ticks fold
 * into one LikenessParts flag set, which is written to the draft as a comma list. It holds the
 * name field, offers advice when the typed word is a known common word, and checks the name
 * against the registry. Typing writes the draft trigger and starts a one-shot quiet timer; when it
 * fires, the dispatcher refreshes the tab name and recaptions the included images. Time estimates
 * come from the current plan or the selected rented card, and each quality card's time is restated
 * from that same source. Import, install and refusal results are gathered into one notice per
 * gesture, and a latch clears this view's flags once another notice replaces the one it raised.
 */
using System.Globalization;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Controls;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Onboarding;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.NewLikeness.WindowRecording;
using DradeDor.Sections.Settings;
using DradeDor.Sections.Work;
using DradeDor.Wizard.Steps;
using Calletec.Core.Captions;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;
using Calletec.Core.Training;
using Calletec.Infrastructure.Pipeline;
using DradeDor.Ceremony.Passage;
using Microsoft.Extensions.DependencyInjection;

namespace DradeDor.Sections.NewLikeness;

public sealed partial class NewLikenessViewModel : ObservableObject, ICalletecCloudTrainWatch, IDisposable, INamesItsTab, IScreenWithSteps, IWindowRecordingHost
{
    // Why: in the rented case the on-device provider's caption estimate is the wrong one to
    // print, and the line + figure pair must come from the same provider (the choice the user
    // picked).
    private (string Estimate, string Figure) ComposeEstimate()
    {
        // A rented run takes both strings from the selected rented card, so the sentence and the
        // figure can never come from different providers.
        if (EstimatesARentedRun)
        {
            var card = SelectedRentedCard;
            // With no rented card chosen there is nothing to quote, so the pair is (null, null),
            // which callers read as no estimate.
            if (card is null) return (null, null);
            return (TrainingExecutionChoiceCopy.RentedEstimate(SelectedQuality?.Title, card.EstimatedMinutes, card.ShortName),
                    TrainingExecutionChoiceCopy.RentedEstimateFigure(card.EstimatedMinutes));
        }
        // The on-device path turns planned minutes into seconds; for example an EstMinutes of 12
        // hands 720 to HonestDuration.Describe. A null description means no trustworthy figure, so
        // both halves stay null rather than printing a guess.
        var seconds = HonestDuration.Describe(_plan.EstMinutes * 60);
        if (seconds is null) return (null, null);
        // The figure is the described time plus a full stop, and the sentence reuses that exact
        // string. If Describe returned "about ten minutes", the pair would be ("<quality> takes
        // about ten minutes.", "about ten minutes.").
        var time = seconds + ".";
        var estimate = SelectedQuality is { } quality
            ? string.Create(CultureInfo.InvariantCulture, $"{quality.Title} takes {time}")
            : string.Create(CultureInfo.InvariantCulture, $"Training takes {time}");
        // The same time string feeds both halves, so the line and the figure printed beside it
        // always agree.
        return (estimate, time);
    }

    // Why: every place the estimate can change calls one of these — an estimate with an unset
    // field is the honest player's reading of "no trustworthy estimate, don't print a
    // guess".
    private void RaiseEstimate()
    {
        // These four bindings are raised together so the host re-reads them as one state. Callers
        // therefore need only this single call after anything that moves the plan or the rented
        // choice.
        OnPropertyChanged(nameof(HonestTime));
        OnPropertyChanged(nameof(Estimate));
        OnPropertyChanged(nameof(EstimateFigure));
        OnPropertyChanged(nameof(ShowEstimate));
        // The per-card quality times are restated in the same call, so the picker never shows a
        // time from an older plan than the main estimate.
        RestateQualityTimes();
    }

    // Why: the quality name and its time are one statement made twice for the same reading,
    // and while the named quality is chosen the sentence and the time printed next to it
    // are that same reading — so the time is read from the one plan wizard already shows.
    // Only a quality asked right now is planned again.
    private void RestateQualityTimes()
    {
        // Before the quality cards or a plan exist there is nothing to restate. After that, every
        // card's Time is overwritten, so times left from an earlier plan never survive a call.
        if (Qualities is null || _plan is null) return;
        foreach (var card in Qualities) card.Time = QualityTime(card.Preset);
    }

    private string QualityTime(TrainingPreset preset)
    {
        // Only the preset the draft currently holds reuses the plan already on screen. Every other
        // preset is planned afresh from the draft's base model, included image count, that
        // preset's settings and the free VRAM, so a picker of N cards plans N−1 times per
        // restatement.
        var chosen = preset == _draft.TrainingSettings.Preset;
        var plan = chosen ? _plan : TrainingPlanner.Plan(_draft.BaseModel, _draft.IncludedCount,
                                                         _draft.SettingsForPreset(preset), _draft.FreeVramMb);
        // In the rented case a quality's time depends on the selected rented card, not on
        // on-device minutes.
        if (EstimatesARentedRun)
        {
            // Why: a chosen quality's time is what the wizard already stated, and the picker
            // knows it only once fetching — rebasing either would recompute off the picker's
            // last known steps and print the other same-named quality's time (the epoch- or
            // manual-specific one).
            var card = SelectedRentedCard;
            // With no rented card selected, no quality has a rented time, so each card shows
            // nothing.
            if (card is null) return null;
            // An unchosen quality is modelled from the card id and that plan's total steps, plus
            // the card's fetch minutes when it has a fetch; for example 30 modelled minutes plus a
            // 5-minute fetch gives 35. A null modelled estimate stays null after the addition.
            var modelledMinutes = chosen
                ? card.EstimatedMinutes
                : HardwareMath.RentedEstimateMinutes(card.Id, plan.TotalSteps) + (card.Fetch?.Minutes ?? 0);
            // A known number of minutes is worded by the rented copy; a null one prints "time not
            // yet known" rather than leaving the card blank.
            return modelledMinutes is { } minutes ? TrainingExecutionChoiceCopy.RentedTime(minutes) : "time not yet known";
        }
        // The drift fold and its refusal are the wizard's one line — re-folded
        // off the same figure — so the only drift statement still speaks here is the one the
        // proof line prints; naming the cliff again at this picker would say the same thing twice.
        // The on-device card time is the bare description, with no trailing full stop, and null
        // when Describe gives no figure.
        return HonestDuration.Describe(plan.EstMinutes * 60);
    }

    /// <summary>
    /// The field reads the draft's trigger directly, so it shows whatever the draft holds,
    /// including a value set from outside this view.
    /// </summary>
    public string Name
    {
        get => _draft.Trigger;
        set
        {
            // Ordinal comparison makes a change of case alone, such as "ivy" to "Ivy", a real
            // edit. Writing the identical value returns before anything runs, so rebinding the
            // same text does not push the recaption timer back.
            if (string.Equals(_draft.Trigger, value, StringComparison.Ordinal)) return;
            // A null write is stored as an empty string, so later code that trims the trigger or
            // measures its length does not meet null from this setter.
            _typedTrigger = value ?? string.Empty;
            _draft.Trigger = _typedTrigger;
            // Recaptioning and the tab name wait for the quiet period to end; only the advice and
            // the start check below react on every keystroke.
            ScheduleRecaption();
            // Why: the field is bound to the draft and the draft raises no change of its own, so
            // the duplicate gate's echo would sit stale under a pass made only of typing.
            OnPropertyChanged(NameFieldLabel);
            // The advice and the start gate depend on the raw trigger, so they are re-evaluated
            // immediately rather than after the quiet period.
            RaiseNameAdvice();
            RaiseCanStart();
        }
    }

    /// <summary>
    /// This returns the cached value, which changes only when RefreshTabName runs at a flush and
    /// never directly on a keystroke.
    /// </summary>
    public string TabName => _tabName;

    private static string NameForTheTab(string trigger)
    {
        // The trigger is trimmed, and anything under three characters gives no tab name. For
        // example " ab " becomes "ab" and yields null, while " Ivy " yields "Ivy".
        var name = trigger?.Trim();
        if (name is null || name.Length < 3) return null;
        return name;
    }

    private void RefreshTabName()
    {
        var name = NameForTheTab(_draft.Trigger);
        // Change is raised only when the name really differs, so a flush that leaves it the same
        // causes no tab redraw.
        if (string.Equals(name, _tabName, StringComparison.Ordinal)) return;
        _tabName = name;
        OnPropertyChanged(nameof(TabName));
    }

    /// <summary>
    /// Advice exists only when the prior knows the word. The message is built from the trimmed
    /// trigger, so surrounding spaces never reach the sentence.
    /// </summary>
    public string NameAdvice =>
        TriggerWordPrior.IsKnown(_draft.Trigger) ? ComposeNameAdvice(_draft.Trigger.Trim()) : null;

    /// <summary>
    /// This uses the same known-word test as the advice, so the suggestion and the advice appear
    /// and disappear together. It is null for an unknown word, which also nulls the label and makes
    /// the command a no-op.
    /// </summary>
    public string RarerName =>
        TriggerWordPrior.IsKnown(_draft.Trigger) ? TriggerWordPrior.Rarer(_draft.Trigger) : null;

    /// <summary>
    /// The button label is present exactly when a rarer name is on offer.
    /// </summary>
    public string RarerNameLabel => RarerName is { } rarer ? ComposeRarerNameLabel(rarer) : null;

    /// <summary>
    /// A visible start refusal takes precedence, so the advice is hidden rather than shown in a
    /// second box beside it.
    /// </summary>
    public bool ShowNameAdvice => !ShowStartRefusal && NameAdvice is not null;

    // Why: as two images proved, a Trigger that is a known real
    // English word is unpromptable, and recording the face on it from photographs that ran
    // it as one entity produced whole-body output, which is the product's defect. The prior
    // is one honest signal among several; this line names what the user has to weigh.
    // The word at which its use begins, offered before the field is left when
    // that use is foreseeable: a brief that asks to "name it" should not carry
    // the object's own name out of the first thing it shows the user.
    internal static string ComposeNameAdvice(string word)
    {
        // The suggestion is fetched first because both message forms end with the same offer of a
        // rarer word.
        var rarer = TriggerWordPrior.Rarer(word);
        // For one of the ten gender lemmas the sentence says "That word" instead of repeating it.
        // Any other known word is capitalised to open the sentence, so a typed "river" would read
        // "River is a common name…".
        if (IsGenderLemma(word))
            return string.Create(CultureInfo.InvariantCulture, $"That word is a common name, so the model may mix it up. Try a made-up word like {rarer}.");
        var named = AsSentenceWord(word);
        return string.Create(CultureInfo.InvariantCulture, $"{named} is a common name, so the model may mix it up. Try a made-up word like {rarer}.");
    }

    // Why: the six pronoun lemmas a likeness naming one of them returns, and the four nouns a
    // deployment-test report put on a label because something computing names by gender built
    // them — found in that label's caption, where the only signal a copied brief ever gets
    // is the name. Carrying the same lemma scope is the tripwire; WHICH extra lemma should
    // be here is a decision for its deliberate mechanism.
    private static bool IsGenderLemma(string word) =>
        word.Equals("he", StringComparison.OrdinalIgnoreCase)
        || word.Equals("him", StringComparison.OrdinalIgnoreCase)
        || word.Equals("his", StringComparison.OrdinalIgnoreCase)
        || word.Equals("she", StringComparison.OrdinalIgnoreCase)
        || word.Equals("her", StringComparison.OrdinalIgnoreCase)
        || word.Equals("hers", StringComparison.OrdinalIgnoreCase)
        || word.Equals("man", StringComparison.OrdinalIgnoreCase)
        || word.Equals("woman", StringComparison.OrdinalIgnoreCase)
        || word.Equals("boy", StringComparison.OrdinalIgnoreCase)
        || word.Equals("girl", StringComparison.OrdinalIgnoreCase);

    // Why: a lemma's first letter is surface case, not the word; the model's reading of it at
    // the start of a caption (and of a brief read aloud) is unchanged by it, and the one
    // lemma meeting that reading has to look like an English word where it appears.
    private static string AsSentenceWord(string word) =>
        string.IsNullOrEmpty(word) || char.IsUpper(word[0])
            ? word
            : string.Create(CultureInfo.InvariantCulture, $"{char.ToUpperInvariant(word[0])}{word.Substring(1)}");

    // Why: the label that makes the offer answerable before it is accepted
    // (accepting the rarer word fired the next gate nobody predicted, so the offer is
    // now a decision the user takes knowing what remains open rather than a button that moves
    // the problem). Kept apart from the gender-lemma message: that warning needs no alternative,
    // a descriptor gap has an action to answer to.
    internal static string ComposeRarerNameLabel(string rarer) =>
        string.Create(CultureInfo.InvariantCulture, $"Use the name {rarer}");

    // Why: the one-command repair the gate offers — replacing the typed word with the
    // rarer one is on screen already, and pressed it answers the repair gate's line; accepting
    // is a choice, not a lever (the gate's refusal holds).
    [RelayCommand]
    private void UseRarerName()
    {
        // RarerName is read once. A null value leaves the field alone; otherwise the value goes
        // through the Name setter, so recaption scheduling, advice and the start check all run
        // exactly as if the user had typed it.
        var rarer = RarerName;
        if (rarer is not null) Name = rarer;
    }

    // Why: the gate's readable sentence now predicts the next gate's too — one full spelling
    // (a read-back can be pasted into the evaluator, and its own next rejection has to
    // predict it), and the higher-prior companion plus its adjacent missing-descriptor predictability
    // named only where the suppressed seam runs through this line.
    private void RaiseNameAdvice()
    {
        // All three are derived from the same trigger, so they are raised together to keep the
        // advice, the offered word and its label from disagreeing.
        OnPropertyChanged(nameof(NameAdvice));
        OnPropertyChanged(nameof(RarerName));
        OnPropertyChanged(nameof(RarerNameLabel));
    }

    // Why: the two labels change from both moments but the composers are fixed points, so the
    // only thing each moment owns is when it re-reads them.
    private void ScheduleRecaption()
    {
        // The due flag records that typing happened since the last flush. FlushRecaption checks
        // it, so a flush with no typing in between captions nothing.
        _recaptionDue = true;
        if (_recaptionTimer is null)
        {
            // The first call creates a one-shot timer: an infinite period means it fires once
            // after the quiet period. Its callback runs on the timer's thread, so it only posts
            // the flush to the dispatcher, and the draft is touched on the UI thread.
            _recaptionTimer = _clock.CreateTimer(_ => _dispatcher.Post(FlushRecaption), null, RecaptionQuietPeriod, Timeout.InfiniteTimeSpan);
            return;
        }
        // Later calls push the single deadline back. Five keystrokes inside one quiet period
        // therefore give one flush, counted from the last keystroke.
        _recaptionTimer.Change(RecaptionQuietPeriod, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// The tab name and the asked-name step run on every flush, even when no recaption is due, so a
    /// direct internal call still refreshes them.
    /// </summary>
    internal void FlushRecaption()
    {
        RefreshTabName();
        // Why: a committed choice is about to go where the typed name would, and the
        // change handler asking the running capping to stop captioning for a name away from
        // the screen reads the box while it still holds the typed one.
        KeepTheAskedName();
        if (!_recaptionDue) return;
        // The flag is cleared before captioning starts, so a second flush with no new typing in
        // between does no caption pass.
        _recaptionDue = false;
        CaptionEverything();
    }

    // Why: the one caption pass the panel makes on its own, and only ever attended:
    // Name changes only when the user does, and a read-back confirmed for the tab the user
    // named is kept rather than overwritten. Run-time recaption stays the job's.
    private void CaptionEverything()
    {
        // Why: a pass with no present choice would instantiate the template's name blank while
        // the editor shows the minted one — no label exists yet, and the first real
        // choice reads the editor, so the pass is not made.
        var haveChoice = !string.IsNullOrWhiteSpace(_draft.Trigger);
        // Deferring the draft's changes groups all the caption writes into one update instead of
        // one per image. Images that are excluded or missing keep their caption as it was.
        using (_draft.DeferChanges())
            foreach (var image in _draft.Images)
                if (image.Include && !image.IsMissing)
                {
                    // A blank name, or a subject class that is not an explicit simple gender,
                    // empties the caption instead of composing one. For example, clearing the name
                    // field blanks every included caption at the next flush.
                    if (!haveChoice || !_draft.SubjectClass.IsExplicitSimpleGender())
                    {
                        image.Caption = string.Empty;
                        continue;
                    }
                    // Otherwise the draft builds the caption for this image, presumably from the
                    // current trigger; after a rename the next flush rewrites every included,
                    // present image.
                    image.Caption = _draft.ComposeCaption(image);
                }
    }

    // Why: the answers that went out of band are the owning moment's to read — a
    // handler saving an answer tells it nothing — and read against one gesture they carry the
    // remark, the removal's possible follow-up and the captioning eclipse together, so the
    // user reads what happened once. Each writes at most once so a second answer out of band
    // answers again; clearing for the next gesture is the single-file path's own for the source.
    private void BeginGesture()
    {
        // Clearing the rider, the arrival refusal and the sweep question at the start of a gesture
        // keeps the previous gesture's answers out of this gesture's notice.
        _arrivalRider = null;
        ArrivalRefusal = null;
        SweepAsked = null;
    }

    // Why: the one place an out-of-band answer is read (the handler saving an answer
    // tells this moment nothing, its work reaching here by the paths written.txt names). The
    // absorbing gesture's verdict rode here already; removal's verdict arrived on its
    // own preview leg and rode nothing, so the two could never share a single-file slip — and
    // a removal refused by the mounting gesture was typed but never shown at all. Both shapes
    // ride now: the arrival lines and the remark lead the outcomes the gesture is about, the
    // preview's one explanation of a refused removal follows them (it names the same cause in
    // neither alone), and the tolerated sentence rides beneath what landed. One beat answers
    // the whole action, whatever mix of answers arrived.
    private void RaiseWhatArrived()
    {
        if (_notice is null) return; // Why: the behaviour tests build the bare view, so a gesture's beats are nothing there.
        // The rider is taken and cleared before any check, so it is used at most once. When none
        // of the three main lines is present, it is dropped rather than shown alone.
        var rider = _arrivalRider;
        _arrivalRider = null;
        // There are at most four lines: failure, outcome, refusal and the trailing rider.
        var lines = new List<string>(4);
        // Why: the heading names the answer — "Photographs" only where pictures arrived. A cloud
        // number, a prompt the host installed itself or a removal that never ran are not
        // photographs, and a panel calling them so stopped being true.
        if (ImportFailure is { } failure) lines.Add(failure);
        // The order is failure, then outcome, then refusal, so the cause of a failed gesture reads
        // first.
        if (ImportOutcome is { } outcome) lines.Add(outcome);
        if (ArrivalRefusal is { } refusal) lines.Add(refusal);
        // With no failure, outcome or refusal there is nothing to answer, so no notice is shown at
        // all.
        if (lines.Count == 0) return;
        if (rider is not null) lines.Add(rider);
        // Blank lines between the parts keep each answer a separate paragraph in one notice.
        var body = string.Join("\n\n", lines);
        // Why: a turn that brought no pictures carries no gallery heading for the beat to lead;
        // read against the previous turn's pictures it would say what this turn did and did
        // not do, and the remark, the sweep and the tolerated line each answer that alone.
        if (ImportFailure is null)
        {
            // A gesture without a failure is answered under the gesture heading and needs no
            // decision from the user.
            _notice.Show(Notice.Answer(GestureAnsweredHeading, body));
            return;
        }
        // A failure caused by the missing runtime gets its own path: an offer to install the photo
        // tools instead of a dead end.
        if (DatasetPipelineRunners.IsRuntimeNotInstalled(ImportFailure))
        {
            // Why: installing is a choice and the crop pass stays paused while the caret takes a
            // brief to read it aloud — so the fetch waits on the user's word, whatever crop
            // note (`RetryPausedCrop`) cannot follow it until a rerun.
            if (PhotographToolsInstallIsActive) return;
            // The decision appends the install size to the same body and offers the install
            // command, with "Not now" as the way to decline.
            _notice.Show(Notice.Decision(InstallPhotoToolsHeading,
                body + "\n\nAbout " + NamedToolsGap.PhotographToolsInstallSize + ".",
                InstallPhotoToolsPhrase, InstallPhotoTools, "Not now"));
            return;
        }
        // Any other failure has no action to offer, so it is shown as a dead end under the failure
        // heading.
        _notice.Show(Notice.DeadEnd(GestureFailedHeading, body));
    }

    // Why: the command's one body, shared with the confirming press on a minimal set — the
    // caption that named the size named no number to confirm against.
    private void InstallPhotoTools() => StartPhotographToolsInstall();

    // Why: the dead end's one way forward — the decision box offers the same pass, this
    // is its named command on the refused result for whoever reads no offer. The last pass after
    // the gallery caught up to it — the draft's count, which saves the built pictures and
    // any pass since, moves the ceiling with it, so what the pass added is not measured against
    // an older tally; an attach still in flight keeps the ceiling. Retrying the folder
    // re-attaches what is already copied: an attach copies only what its own name is missing.
    private void RetryLastExamine()
    {
        // While an import is running a retry would start a second fetch, so it is ignored.
        if (IsImporting) return; // Why: one fetch, one buffer — offer up to that and no farther.
        // The preview's existing count is set to the draft's current image count before the retry.
        // What the retry adds is then measured from today's gallery, not from the tally of the
        // earlier attempt.
        Preview.ExistingCount = _draft.Images.Count;
        // The last folder is retried in preference to a list of loose paths; the task is
        // discarded, so its outcome reaches the user only through the import notices.
        if (_lastExamineFolder is { } folder) { _ = ExamineChosenFolderAsync(folder); return; }
        if (_lastExaminePaths is { } paths) _ = AbsorbFilesAsync(paths);
    }

    // Why: any notice a moment gets is a repeat wizard.cs could alias onto a box it had through a
    // back — the install asks once more on the offline result, the finish refusals may be shown
    // again once their cause is fixed, and the leave question/arrival read the same way. The latch
    // makes the rule one place instead of a guard per box that can match again: the leave
    // abandonment is safe only because the ask and the refusal are two instances, so the latch is
    // what stays safe when a caller holds one.
    private void RaiseAndLatch(Notice notice)
    {
        // Without a notice host nothing is shown, and no latch is set either.
        if (_notice is null) return; // Why: as RaiseWhatArrived — the bare view has no host.
        _notice.Show(notice);
        // The latch holds the notice as the host now shows it, so OnNoticeChanged can tell when a
        // different notice has taken its place.
        _latchedBox = _notice.Current;
    }

    /// <summary>
    /// Runs whenever the host's current notice changes, and releases the state tied to notices this
    /// view raised.
    /// </summary>
    private void OnNoticeChanged(object sender, EventArgs e)
    {
        // Why: a doorway that closed the box out of band (an open likeness) left the
        // trigger-check showing a blocker nobody reads — the echo goes with the wait, the next
        // Start re-asks and either clears the banner or shows a truthful one. Narrower than the
        // latch release below, which a doorway beginning now survives.
        if (_cloudTrainFailureBox is not null && _notice?.Current != _cloudTrainFailureBox)
        {
            // Once the cloud-training failure box is no longer current, its reference is dropped
            // and the hold is re-announced, so a later Start asks again instead of staying
            // blocked.
            _cloudTrainFailureBox = null;
            // Listeners re-read the cloud-training hold after the failure box reference is
            // cleared.
            AnnounceCloudTrainHoldChanged();
        }
        // Why: a newer notice (the next arrival) overwrote the latched box — release the latch
        // here rather than at the reset edges, which a background finish writing the result would
        // erase before the user could re-trigger. The refusal flag rides the
        // apply gesture's own box, so it releases with it; the tick prompt rides the continue
        // gesture's.
        if (_latchedBox is null || _notice?.Current == _latchedBox) return;
        // Another notice replaced the latched one, so the latch and both flags that belonged to
        // the latched box are released together.
        _latchedBox = null;
        IsStartRefusalOpen = false;
        IsFavouriteNoticeOpen = false;
    }

    /// <summary>
    /// The wording of the taken-name line belongs to the shared name rules, so this view and the
    /// registry describe a taken name the same way.
    /// </summary>
    public static string ComposeNameTaken(string other) => LikenessNames.TakenLine(other);

    /// <summary>
    /// For example a made name of "Nova" gives "Nova is made, ready for its voice."
    /// </summary>
    public static string ComposeVoiceOnlyMade(string made) =>
        string.Create(CultureInfo.InvariantCulture, $"{made} is made, ready for its voice.");

    // Why: a collection built once — re-created on every read it would return new cards, and the
    // ticks the host bound to would sit on cards nobody reads.
    public IReadOnlyList<NewLikenessPartCard> PartCards => _partCards ??= [.. PartsThisBuildKnows().Select(part => CardFor(part, RecordedParts().HasFlag(part)))];

    // Why: which step the host shows, read once — the panels flip by data binding to this,
    // and the caret's first focus reads it to send the user to the field on the first step.
    public bool IsPartsStep => Step == NewLikenessStep.Parts;

    // Why: what the first step's boxes boil down to — derived, so there is no second source
    // that could disagree with them.
    public LikenessParts ChosenParts =>
        PartCards.Aggregate(LikenessParts.None, (set, card) => card.IsTicked ? set | card.Part : set);

    // Why: the readiness rule the user asked for — a likeness of voice alone has
    // no pictures to answer to, and photographs and their trigger word are an attachment to a
    // voice, not a predecessor of one. So with nothing ticked but
    // Voice the first step's forward line names the moment the question leads to, and
    // choosing it asks for nothing else — where the same lone tick once sent the user to
    // Photographs to be asked for photographs.
    public bool IsVoiceOnly => ChosenParts == LikenessParts.Voice;

    // Why: a likeness of voice alone carries no picture's naming, so the wizard's next
    // line does not apply on its first step — that line promises a photograph step it will not
    // take. The name a voice-only likeness needs is asked on the field, as the block is worded;
    // pictures ride the next step, whichever part is ticked.
    public string FirstStepNextLabel =>
        ChosenParts.HasFlag(LikenessParts.Pictures) ? NextToPhotographsLabel
        : ChosenParts.HasFlag(LikenessParts.Voice) ? NextToVoiceLabel
        : NextLabel;

    // Why: a taken name on the field is the stated reason to be blocked and the blocker
    // — the attempt on screen still carries its own name, and the message is the user's
    // finding: it names the other owner, as an owned name and as a gone likeness's name
    // (the earlier unnamed message named neither).
    public string NameTakenRefusal
    {
        get
        {
            // Pictures are counted as being made on any later step, or on the first step when
            // Pictures is ticked. In that case the attempt on screen may keep its own name; a
            // voice-only choice on the first step passes false, so even that attempt's name counts
            // as taken.
            var taken = TakenBy(Name, !IsPartsStep || ChosenParts.HasFlag(LikenessParts.Pictures));
            return taken is null ? null : ComposeNameTaken(taken);
        }
    }

    /// <summary>
    /// A taken name is exactly a non-null refusal, so the flag and the message can never disagree.
    /// </summary>
    public bool IsNameTaken => NameTakenRefusal is not null;

    // Why: exactly one stated reason at a time and the most fundamental one that applies — the
    // leave button is the ways out, so the cases never talk at once.
    public string FirstStepReason
    {
        get
        {
            // The checks run from most to least fundamental: no part ticked, voice-only with
            // nothing to prepare, a taken name, then a name that is too short.
            if (ChosenParts == LikenessParts.None) return TickAPartReason;
            // Why: the block names the cause and leaves the condition — no named
            // shortcut (that step offers none). The dependency’s own pass
            // stays the route to the cloud, and the model file is what frees the space a likeness
            // of voice alone needs — so the block stands until that file is on this
            // PC, which is the same passage the user was always headed for.
            if (IsVoiceOnly && !_voiceOnly.CanPrepareVoice) return VoiceOnlyLaterReason;
            // A taken name gives no reason here because NameTakenRefusal states it, so the step
            // shows one message rather than two.
            if (IsNameTaken) return null;
            // A name shorter than three characters after trimming is refused; "ab" asks for a
            // name, while "Ivy" passes this test.
            if (Name.Trim().Length < 3) return NameItReason;
            return null;
        }
    }

    // Why: the condition's shape — a likeness of voice alone, on but nothing to answer
    // with yet; the host's attaching handler is what ever turned it off.
    public bool ShowsVoiceOnlyNote => IsVoiceOnly && _voiceOnly.CanPrepareVoice;

    public bool CanLeaveFirstStep
    {
        get
        {
            // Only the parts step with at least one part ticked can be left.
            if (!IsPartsStep || ChosenParts == LikenessParts.None) return false;
            // Why: a voice-only part is offered only where the dependency pass is wired;
            // without it the moment has nothing to ask for, so there is nothing to prepare and the
            // move stays held.
            if (IsVoiceOnly && !_voiceOnly.CanPrepareVoice) return false;
            // This mirrors FirstStepReason: three trimmed characters and a free name. Any reason
            // shown to the user therefore corresponds to a false value here.
            return Name.Trim().Length >= 3 && !IsNameTaken;
        }
    }

    // Why: read after the step moved; cleared the moment the choice stops being made to keep
    // a photograph-side advance.
    public string VoiceOnlyMadeLine => _voiceOnlyMade is null ? null : ComposeVoiceOnlyMade(_voiceOnlyMade);

    // Why: one moment's phrase for the size a part needs: part cards are the moment's
    // own atoms, so the lines live with the moment rather than in the chooser primitive.
    internal static string ComposePicturesPartNeed(ReadinessTargets targets) =>
        string.Create(CultureInfo.InvariantCulture, $"Needs {targets.TotalMin} to {targets.TotalMax} photographs");

    // Why: one step and one press — applying the choice leads to the
    // photographs, there is no second forward gesture.
    [RelayCommand(CanExecute = nameof(CanLeaveFirstStep))]
    private void LeaveFirstStep()
    {
        // The guard is repeated because the command can be executed without its CanExecute being
        // consulted first.
        if (!CanLeaveFirstStep) return;

        // Voice alone ends the first step by making the likeness here; it never moves on to the
        // photographs.
        if (IsVoiceOnly)
        {
            // Why: the choice this moment exists for — with the dependency present the
            // tickets themselves are what gets queued, so there is no handoff to walk.
            MakeVoiceOnlyLikeness();
            return;
        }

        // Any choice that includes Pictures, or mixes parts, goes on to the photographs.
        LeaveTheFirstStepForThePhotographs();
    }

    // Why: the photographs-bound leave, kept apart from LeaveFirstStep so "Make it" can reuse
    // it after a likeness-of-voice-alone is recorded — without the `!IsVoiceOnly` guard the
    // record made a few lines up would block the move.
    private void LeaveTheFirstStepForThePhotographs()
    {
        // Why: the binding is the panel's tell that the choice step should be shown
        // (not collapsed) — leaving it sets the backing field without that tell.
        if (!_onFirstStep) return;
        // Why: build routes to the pictures the choice needs; a voice-only record made under an
        // attempt that had first picked it is reversed now that the choice changed.
        TickPicturesForTheSet();
        // Moving toward the photographs clears any "made for its voice" line left from an earlier
        // voice-only record in this attempt.
        _voiceOnlyMade = null;
        // Clearing this flag before the step is recorded makes a second call return at the guard,
        // so the step cannot be left twice.
        _onFirstStep = false;
        // Why: completing the choice stops the rail reading "Choose" from here —
        // where the step is remembered records the truth rather than the moment it was
        // entered, and the rail's highlight reads what this set.
        _chosenStep = NewLikenessStep.Choose;
        // The step is recorded before it is raised, so bindings that react to the change already
        // read the stored step.
        RecordTheStep();
        RaiseStep();
        // The first-step properties are raised after the step, so the leave button and the reasons
        // re-read a state that has already moved on.
        RaiseFirstStep();
    }

    // Why: null only when nothing claims the name — including an attempt this same step
    // holds, whose name the registry reads back as held.
    internal string TakenBy(string typed, bool makesPictures = true)
    {
        // The typed name is trimmed; a null or blank name, or a missing registry, counts as free.
        var name = typed?.Trim() ?? string.Empty;
        if (_registry is null || name.Length == 0) return null;
        // The current identity's id is the key used to recognise the attempt on screen among the
        // registry rows.
        var current = _identities?.Current?.Id;
        // Why: only an attempt still on photographs — no built voice and
        // nothing built from them yet — is the one held now; an attempt the user passed by, or
        // that finished since, holds the name like any other.
        var ownTitle = makesPictures ? _registry.Likenesses.FirstOrDefault(entry => IsTheAttemptOnScreen(entry, current))?.Id : null;
        // The registry answers with the other owner's name, or null. The on-screen attempt's own
        // id is passed only when it qualifies, so its name is not reported as taken by itself.
        return _registry.NameTakenBy(name, ownTitle);
    }

    // Why: whether a registry row is the attempt this step holds — picture-making,
    // not yet built, and with no voice built either, so its name cannot sit unheld while the
    // name it holds goes with it.
    private static bool IsTheAttemptOnScreen(DradeDor.Likeness.LikenessEntry entry, string current) =>
        string.Equals(entry.Id, current, StringComparison.OrdinalIgnoreCase) &&
        entry.State == LikenessProgress.Empty &&
        entry.Has.HasFlag(LikenessParts.Pictures) &&
        entry.StateOf(LikenessParts.Voice) is null or LikenessPartState.None;

    // Why: resuming an attempt that fell back to the first step (nothing built earlier) with no
    // pictures recorded asks for them now — chosen as a later leap from the real state, never
    // recorded unasked (the step's own words). A voice-only likeness the user left through
    // "Later" keeps its place, and an attempt whose first step was once passed never returns
    // to it: the attempt's only passage there is the continue's `Reset`, which re-arms it
    // deliberately (the reset box's "set up the photographs" is that step).
    private bool OpensOnTheFirstStep()
    {
        // The first step opens only when there are no photographs and no photographs step was ever
        // recorded. One recorded step is enough to skip it on every later resume.
        if (!HasPhotographs && ReadStep(_draft.PhotographsStep) is null) return true;
        return false;
    }

    // Why: the parts that exist in THIS build — every single-flag value that `All` covers, so a
    // combined value never gets a card of its own.
    private static IEnumerable<LikenessParts> PartsThisBuildKnows() =>
        from part in Enum.GetValues<LikenessParts>()
        where part != LikenessParts.None && (part & (part - 1)) == 0 && LikenessParts.All.HasFlag(part)
        select part;

    /// <summary>
    /// Every part that PartsThisBuildKnows yields needs a case here. A flag added to All without a
    /// matching case throws the first time PartCards is built.
    /// </summary>
    private NewLikenessPartCard CardFor(LikenessParts part, bool ticked) =>
        part switch
        {
            LikenessParts.Pictures => new NewLikenessPartCard(part, PicturesPartTitle, PicturesPartLine, PicturesPartNeed, null, ticked, OnPartTicked),
            LikenessParts.Voice => new NewLikenessPartCard(part, VoicePartTitle, VoicePartLine, VoicePartNeed, VoicePartPermission, ticked, OnPartTicked),
            _ => throw new InvalidOperationException($"New likeness's first step has no card for the part {part}."),
        };

    // Why: an empty record reads as the picture making it was always offered as — the
    // value the field opens on when nothing has been said.
    private LikenessParts RecordedParts()
    {
        // An empty or unrecognised record parses to None and is read as Pictures, so a fresh draft
        // opens with the Pictures card ticked.
        var recorded = ParseParts(_draft.ChosenParts);
        return recorded == LikenessParts.None ? LikenessParts.Pictures : recorded;
    }

    // Why: only what this build knows about. The register the store writes is the merged
    // one's and may carry a name this build has no card for — the registry line reads that union
    // through its own catalogue, the host's attach keeps the whole union for the same reason, and
    // the runners read only the card-sourced overlap: writing the union here would be a second
    // seam across the same parts.csv.
    internal static LikenessParts ParseParts(string recorded) =>
        (recorded ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Aggregate(LikenessParts.None, (set, name) => set |
                (name == PicturesPartTitle ? LikenessParts.Pictures :
                 name == VoicePartTitle ? LikenessParts.Voice : LikenessParts.None));

    /// <summary>
    /// Only known single parts that are set are written, comma-joined in enum order; None writes an
    /// empty string, which RecordedParts reads back as Pictures.
    /// </summary>
    internal static string FormatParts(LikenessParts parts) =>
        string.Join(',', PartsThisBuildKnows().Where(part => parts.HasFlag(part)).Select(part => part.ToString()));

    // Why: a toggle is a direct user gesture, not a recaption. Only the raised gesture's handler sets ChosenParts; host reflection is side-effect-free.
    private void OnPartTicked()
    {
        // The flag stops the draft's change event from feeding this write back onto the cards. A
        // tick that arrives while cards are being applied from the draft is therefore not written
        // back.
        if (!_applyingRecordedParts)
        {
            _applyingRecordedParts = true;
            try { _draft.ChosenParts = FormatParts(ChosenParts); }
            finally { _applyingRecordedParts = false; }
        }
        // The first-step answers are raised on every tick, including ticks applied from the draft,
        // so the labels and the leave button follow whatever the cards now show.
        RaiseFirstStep();
    }

    // Why: ChosenParts is the value's one writer. An external change to its former backing
    // PropertyChanged mirror reflects back onto the cards without re-entering that writer.
    private void OnDraftChosenPartsChanged(object sender, EventArgs e)
    {
        // Nothing is done while cards are being applied, before the cards exist, or when the
        // record already matches the ticks. This stops an endless loop of tick, write and change.
        if (_applyingRecordedParts || _partCards is null || RecordedParts() == ChosenParts) return;
        var parts = RecordedParts();
        _applyingRecordedParts = true;
        try
        {
            // Each card is set from the recorded flags under the flag; OnPartTicked then raises
            // the step without writing the draft again.
            foreach (var card in _partCards) card.IsTicked = parts.HasFlag(card.Part);
        }
        finally { _applyingRecordedParts = false; }
    }

    // Why: what makes the photographs answer exist — a ticket never writes itself back, and
    // a likeness that cannot be asked for its own parts is read back as photographs alone
    // (writing the record from a default instead would erase what was recorded).
    private void TickPicturesForTheSet()
    {
        // Only the Pictures card is ticked and no other tick is touched, so Voice stays as the
        // user left it.
        foreach (var card in PartCards)
            if (card.Part == LikenessParts.Pictures) card.IsTicked = true;
    }

    // Why: the same immediacy the recording step runs on — a name typed while
    // the user grants the permission answers the unreadiness it caused without a type,
    // defocus, press round trip. Marshalled because a registry's Changed is raised wherever
    // its file change landed.
    private void AttachFirstStep(ILikenessRegistry registry, IVoiceOnlyLikenessStart voiceOnly)
    {
        // The registry may be null; TakenBy then reports every name as free and no change event is
        // watched.
        _registry = registry;
        // A missing voice-only service is replaced by a pending one, so the members read later are
        // never called on null.
        _voiceOnly = voiceOnly ?? PendingVoiceOnlyLikenessStart.Instance;
        if (_registry is not null) _registry.Changed += OnRegistryChanged;
        // Both subscriptions are undone in DetachFirstStep and must stay paired with it, or the
        // view stays subscribed after it is gone.
        _draft.ChosenPartsChanged += OnDraftChosenPartsChanged;
    }

    private void DetachFirstStep()
    {
        // Handlers are removed from the same objects they were added to; a registry swapped in
        // between would keep its handler.
        _draft.ChosenPartsChanged -= OnDraftChosenPartsChanged;
        if (_registry is not null) _registry.Changed -= OnRegistryChanged;
    }

    // Why: the registry also raises for a name another attempt changed while this step is
    // on screen, and the release while the typed name stays ours — both mean the
    // question has to be asked again, so the same recheck runs either way.
    private void OnRegistryChanged(object sender, EventArgs e) => _dispatcher.Post(RaiseCanStart);

    // Why: the information being recorded is the name — the ticket is already where the choice
    // was made, so nothing is asked for that cannot be recorded nowhere (the ask was a second
    // decision the permission owns). The folders are prepared and the likeness's acquisition
    // queue carries the duty from here; leaving the newcomer on for another spoken file would
    // repeat the ask the moment handles the first part.
    private void MakeVoiceOnlyLikeness()
    {
        // The trimmed name is what the identity service records, so the likeness never carries
        // surrounding spaces.
        var name = Name.Trim();
        // Why: the switch may be refused at the draft's word and the attempt its replacement
        // was saving may have failed — the step stays where it is, the refusal shown, the
        // held name left free for the attempt that remains or the one being recovered.
        // Why: the likeness is named by our own destination rule (cause-naming standard) —
        // the host's provenance line already prints the destination, and a refusal that doesn't
        // remains a defect, not a style gap.
        if (_identities is null) { RaiseAndLatch(Notice.DeadEnd(GestureFailedHeading, PartsNotKeptRefusal)); return; }
        // The current id is kept so that a new identity can be told apart and the previous one
        // restored if consent is refused.
        var before = _identities.Current?.Id;
        LikenessIdentity voiceOnly;
        // Each refusal below shows its own dead end and returns. Nothing on the step has changed
        // at that point, so the user can correct the cause and press again.
        try { voiceOnly = _identities.StartNewWithParts(name, LikenessParts.Voice); }
        // Why: `WorkingState.Pending` has no way to save — without this the refusal read
        // "turned into a different one", a change this line never made on a persistence-less build.
        catch (NotSupportedException) { RaiseAndLatch(Notice.DeadEnd(GestureFailedHeading, PartsNotKeptRefusal)); return; }
        // Why: the file path's refusal predates the likeness mechanics and reads
        // as the act's own verdict — the editing moment's words, not a second shape of them.
        catch (LikenessChangeRefusedException) { RaiseAndLatch(Notice.DeadEnd(GestureFailedHeading, VoiceOnlyDraftNotSavedRefusal)); return; }
        catch (System.IO.IOException) { RaiseAndLatch(Notice.DeadEnd(GestureFailedHeading, VoiceOnlyNotMadeRefusal)); return; }
        // Why: the stamp that recognises a brand-new one changes which path keeps it
        // (`StartNewWithParts`'s doc), and on the wizard-span road the identity anchor written
        // above is what says the record's likeness displacement was wizard's own, not an adopted
        // foreign one (`Namer.LikenessDisplacementIsOurs`'s proof). The first attempt had no
        // collision path at all, whereas becoming voice-only over a typed-but-unmade name now
        // hits it when that name is attempt one's own — ours, but present and held, and a
        // thrown refusal reset the draft while the switch was saved: the user came back old with
        // a new held name and no new step. The brand-new stamp is the line the finish's own
        // adopt-or-assign guard reads, so no second copy of it is needed here.
        var brandNew = !string.Equals(voiceOnly.Id, before, StringComparison.OrdinalIgnoreCase);
        // Why: the grant stands on this PC — which model is the host's say, so the
        // request is made before the step moves and a refusal shown does not invent a step the
        // PC cannot carry. Asked with the likeness this press chose, not read back off the
        // identity service, whose current now names the attempt this press just saved over.
        if (!_voiceOnly.GiveConsent(voiceOnly))
        {
            // Only a newly created identity is forgotten; when the service returned the existing
            // one, it is left alone.
            if (brandNew)
            {
                // Why: the no-detach-without-claim construction leaves the
                // adoption's detach unneeded as a rule — but this is an on-screen gesture's own
                // press whose abandon-for-collision refusal is the one the write box's own
                // continue press makes, and the consent just shown said no, so the box this flush
                // replacement ships is what a later write and file-based collision check must find
                // (the broken proof was this press leaving nothing on disk). The likeness file is
                // the just-built identity's own entry, never an adopted one's, and the wizard's
                // record is exactly those two lines, so dropping it restores the record from
                // before the press and the Current reads switch back alongside it.
                _identities.Forget(voiceOnly.Id);
                // The previous likeness is chosen again only when one existed; with none, after
                // the forget nothing is current.
                if (before is not null)
                    _identities.Choose(before);
            }
            // The consent refusal is shown whether or not an identity was undone, so the press
            // always ends with an answer.
            RaiseAndLatch(Notice.DeadEnd(GestureFailedHeading, VoiceOnlyConsentRefusal));
            return;
        }
        // Why: the mutations set fields directly and each's notify ends at a
        // host-read property — leaving the step is the one property the binding watches, so it
        // is raised once at the end rather than by each setter.
        Name = string.Empty;
        // The cards are reset to Pictures alone. Each change goes through OnPartTicked, so the
        // draft's recorded parts are rewritten to match.
        foreach (var card in PartCards) card.IsTicked = card.Part == LikenessParts.Pictures;
        // The service's issued name is preferred, and the typed name is used when it comes back
        // empty; for example a typed "Nova" given back as "Nova 2" shows "Nova 2".
        _voiceOnlyMade = voiceOnly.Name is { Length: > 0 } issued ? issued : name;
        // With the name now empty and only Pictures ticked, the clearing rule in RaiseFirstStep
        // keeps the made line, so it stays readable.
        RaiseFirstStep();
        // The voice step opens last, after this step already shows its reset state.
        _voiceOnly.OpenVoice(voiceOnly);
    }

    // Why: every place the first step's answer can change wakes the header — the host binds
    // the leave button to this edge — and re-checks the one line the
    // step drew on the type moment's own unreadiness, which the registry's release changes
    // the answer to but no ticket does, and gathers the answers the four handoffs
    // read off the step being left.
    private void RaiseFirstStep()
    {
        // The made line survives only while the field is empty and exactly Pictures is ticked.
        // Typing a letter or ticking Voice clears it.
        if (_voiceOnlyMade is not null && (Name.Trim().Length > 0 || ChosenParts != LikenessParts.Pictures))
            _voiceOnlyMade = null;
        OnPropertyChanged(nameof(IsPartsStep));
        OnPropertyChanged(nameof(ChosenParts));
        OnPropertyChanged(nameof(IsVoiceOnly));
        OnPropertyChanged(nameof(ShowsVoiceOnlyNote));
        OnPropertyChanged(nameof(FirstStepNextLabel));
        OnPropertyChanged(nameof(NameTakenRefusal));
        OnPropertyChanged(nameof(IsNameTaken));
        OnPropertyChanged(nameof(FirstStepReason));
        OnPropertyChanged(nameof(CanLeaveFirstStep));
        OnPropertyChanged(nameof(VoiceOnlyMadeLine));
        // The command's CanExecute reads CanLeaveFirstStep, so it is re-queried alongside the
        // property.
        LeaveFirstStepCommand.NotifyCanExecuteChanged();
    }

    // Why: the minimal set's photo-tools install, named here because WORK is what
    // these notices speak. One attach, one observation — the host attached no second watch
    // before, and this must not become one.
    public void AttachPhotographToolsInstall(IPhotographToolsInstall install)
    {
        // A null watch is refused outright rather than stored.
        ArgumentNullException.ThrowIfNull(install);
        // Attaching the same watch again is a no-op, so its handler is never subscribed twice.
        if (ReferenceEquals(_photoToolsWatch, install)) return;
        // A previous watch is unsubscribed before it is replaced, so only one watch ever drives
        // these notices.
        if (_photoToolsWatch is not null) _photoToolsWatch.PropertyChanged -= OnPhotographToolsWatchChanged;
        _photoToolsWatch = install;
        _photoToolsWatch.PropertyChanged += OnPhotographToolsWatchChanged;
        // The current state is applied at once, so an install that is already running shows
        // without waiting for its next change.
        ApplyPhotographToolsWatch();
    }

    // Why: the run already runs, or its model is in hand but not yet adopted to the tools' root.
    internal bool PhotographToolsInstallIsActive =>
        _photographToolsInstalling || _photoToolsWatch is { IsRunning: true };

    /// <summary>
    /// Starts the photo-tools install from the notice's decision or the command, at most once at a
    /// time.
    /// </summary>
    private void StartPhotographToolsInstall()
    {
        // Why: innocuous if reached while unsupported — no noise, and no success line either.
        if (_photographTools is null)
        {
            // Why: the pass ships no model on this build, and a
            // caption with no command for its own request offers the user a sentence and nothing
            // to act on — the complete thing to say is that the thing cannot be installed here.
            _settingsSurface?.Show(NamedToolsGap.PhotographToolsNotInstalled, NamedToolsGapOrigin.StoppedRun);
            // Without photo tools on this build, the settings surface explains the gap instead,
            // and no install starts.
            return;
        }
        // An install already under way is not started a second time.
        if (_photographToolsInstalling) return;
        // The install runs without being awaited; its progress reaches the view through the
        // attached watch.
        InstallPhotoToolsInPlaceAsync();
    }
}
