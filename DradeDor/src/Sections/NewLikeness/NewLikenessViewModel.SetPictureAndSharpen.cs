/*
 * Composes the set's summary for the view, offers sharpened copies of soft photographs, and
 * re-checks that source files still exist. RecomposeSetPicture groups the shown tiles that will
 * train by framing and gives each set kind its count and target band. It then derives the counts,
 * status, want and card lines, and raises every change notification once all values are set.
 * Sharpening keeps path-keyed dictionaries, with one pending task per path so concurrent requests
 * share a run. Source presence is probed on a worker thread under a generation counter, and only
 * the newest generation's results are applied on the dispatcher.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Ceremony.Passage;
using DradeDor.Controls;
using DradeDor.Navigation;
using DradeDor.Sections.NewLikeness.WindowRecording;
using DradeDor.Sections.Work;
using DradeDor.Wizard;
using Calletec.Core.Analysis;
using Calletec.Core.Evaluation;
using Calletec.Core.Common;

namespace DradeDor.Sections.NewLikeness;

/// <summary>Build the set: pick what the training run learns from.</summary>
public sealed partial class NewLikenessViewModel : ObservableObject, IDisposable, INamesItsTab,
    IScreenWithSteps, IWindowRecordingHost, ICalletecCloudTrainWatch
{
    /// <summary>The tab's in-flight line: shown while a run is on and no refusal stands.</summary>
    public bool ShowRunInFlightLine => RunInFlightLine != null && !ShowStartRefusal;

    /// <summary>
    /// The bar needs every condition at once: a cloud train in flight, not still asking, holding a
    /// job id, started from this screen, not yet seen held, and no start refusal showing.
    /// </summary>
    public bool ShowsCloudTrainStartedBar => _cloudTrainInFlight && !_cloudTrainAsking && _cloudTrainJobId != null
        && _cloudTrainStartedHere && !_cloudTrainSeenHeld && !ShowStartRefusal;

    /// <summary>The line shown with <see cref="ShowsCloudTrainStartedBar"/>; null while the bar is hidden.</summary>
    public string? CloudTrainStartedBarMessage => ShowsCloudTrainStartedBar ? _cloudTrainLiveLine : null;

    /// <summary>
    /// The message follows the bar's visibility, and ShowRunInFlightLine depends on the refusal
    /// state too, so all three are raised together whenever any input of the bar changes.
    /// </summary>
    private void AnnounceCloudTrainStartedBar()
    {
        OnPropertyChanged(nameof(ShowsCloudTrainStartedBar));
        OnPropertyChanged(nameof(CloudTrainStartedBarMessage));
        OnPropertyChanged(nameof(ShowRunInFlightLine));
    }

    /// <summary>
    /// Any one of a local run line, a cloud train in flight or a standing cloud failure counts as a
    /// run in flight.
    /// </summary>
    private bool IsRunInFlight => RunInFlightLine != null || _cloudTrainInFlight || _cloudTrainFailureBox != null;

    private void OnRunInFlightChanged(object? sender, EventArgs e)
    {
        // The notifications run through the dispatcher, and the disposed check drops the work if
        // the model was disposed before the posted action ran.
        _dispatcher.Post(() =>
        {
            if (_disposed)
            {
                return;
            }

            OnPropertyChanged(nameof(RunInFlightLine));
            OnPropertyChanged(nameof(RunInFlightLineShort));
            OnPropertyChanged(nameof(ShowEstimate));
            OnPropertyChanged(nameof(StartLabel));
            AnnounceWhereBothSendsAStart();
            RaiseCanStart();
        });
    }

    public int SetCount { get; private set; }

    public bool SetStatusIsGood { get; private set; }

    public bool SetWants { get; private set; }

    public string? SetWantTitle { get; private set; }

    public string? SetWantMessage { get; private set; }

    public int SetAddedCount { get; private set; }

    public int SetAsideCount { get; private set; }

    public bool SetCountHasAdvice { get; private set; }

    public bool ShowsSetFacing { get; private set; }

    public string? SetFacingWord { get; private set; }

    public string? SetFacingAdvice { get; private set; }

    private void RecomposeSetPicture()
    {
        // Reads the targets once so every figure in this pass uses the same object.
        var targets = _targets;
        var byFraming = new Dictionary<Framing, List<NewLikenessTileViewModel>>
        {
            [Framing.Closeup] = new List<NewLikenessTileViewModel>(),
            [Framing.Medium] = new List<NewLikenessTileViewModel>(),
            [Framing.Full] = new List<NewLikenessTileViewModel>(),
        };
        var training = 0;
        var added = 0;
        var willNotTrain = 0;
        // Every shown tile counts as added. Tiles that will not train count as refused unless
        // CannotTrain is false, and the rest are set aside. For example, 10 shown with 7 training
        // and 2 refused leaves 1 set aside.
        foreach (var tile in _shown)
        {
            added++;
            if (!tile.WillTrain)
            {
                willNotTrain += tile.CannotTrain != false ? 1 : 0;
            }
            else
            {
                training++;
                // A framing outside the three keys still counts toward training but feeds no kind.
                if (byFraming.TryGetValue(tile.Framing, out var tiles))
                {
                    tiles.Add(tile);
                }
            }
        }

        foreach (var kind in SetKinds)
        {
            var (min, max) = Band(targets, kind.Framing);
            // Indexes directly, so every set kind's framing must be one of the three keys.
            var tiles = byFraming[kind.Framing];
            kind.Restate(tiles.Count, min, max, tiles);
        }

        SetCount = training;
        SetAddedCount = added;
        SetAsideCount = added - training - willNotTrain;
        SetAddedLine = ComposeSetAddedLine(added, training, willNotTrain);
        // For example, TotalMin 20 with 17 training gives 3, so the status is not good and reads
        // "3 more wanted".
        var moreInAll = targets.TotalMin - training;
        SetStatusIsGood = moreInAll <= 0;
        SetStatusLine = SetStatusIsGood ? SetEnoughStatus : ComposeSetEnoughVerdict(training, targets.TotalMin);
        SetCountSpoken = ComposeSetCountSpoken(added, training, targets.TotalMin, willNotTrain);

        // Only the first facing warning is used. The camera-facing text maps to MostlyFrontWord
        // and the other facing text to MostlyOneSideWord.
        var facing = Advice.Warnings.FirstOrDefault(IsFacingWarning);
        ShowsSetFacing = facing != null;
        SetFacingAdvice = facing;
        SetFacingWord = facing switch
        {
            null => null,
            "Most of these face the camera. A few from either side would make a stronger likeness." => MostlyFrontWord,
            _ => MostlyOneSideWord,
        };

        // Facing warnings have their own fields, and framing-below-target warnings are kept out of
        // the card, so only the remaining shape warnings are listed.
        var shape = Advice.Warnings
            .Where(warning => !IsFramingBelowTargetWarning(warning) && !IsFacingWarning(warning))
            .ToList();
        SetCountHasAdvice = shape.Count > 0;
        SetCountCard = ComposeSetCountCard(ShortfallAdvice, targets, shape, added, training, willNotTrain);
        // The spoken tip is the card's lines joined by single spaces, so it must be built after
        // the card.
        SetCountSpokenTip = string.Join(' ', SetCountCard.Select(line => line.Text));

        var (title, message) = ComposeSetWant(SetKinds, moreInAll, ShortfallAdvice, SetFacingWord, facing);
        SetWantTitle = title;
        SetWantMessage = message;
        SetWants = SetWantTitle != null;
        // Notifications come only after every value is assigned, so a binding never reads a
        // half-updated set. The arrival tally is recomposed last.
        OnPropertyChanged(nameof(SetCount));
        OnPropertyChanged(nameof(SetAddedLine));
        OnPropertyChanged(nameof(SetStatusLine));
        OnPropertyChanged(nameof(SetStatusIsGood));
        OnPropertyChanged(nameof(SetWants));
        OnPropertyChanged(nameof(SetWantTitle));
        OnPropertyChanged(nameof(SetWantMessage));
        OnPropertyChanged(nameof(SetAddedCount));
        OnPropertyChanged(nameof(SetAsideCount));
        OnPropertyChanged(nameof(SetCountSpoken));
        OnPropertyChanged(nameof(SetCountCard));
        OnPropertyChanged(nameof(SetCountSpokenTip));
        OnPropertyChanged(nameof(SetCountHasAdvice));
        OnPropertyChanged(nameof(ShowsSetFacing));
        OnPropertyChanged(nameof(SetFacingWord));
        OnPropertyChanged(nameof(SetFacingAdvice));
        RecomposeArrivalTally();
    }

    /// <summary>
    /// The want's title and message: the overall shortfall first, then the first short kind,
    /// with the facing advice added below either or standing alone.
    /// </summary>
    internal static (string? Title, string? Message) ComposeSetWant(
        IReadOnlyList<NewLikenessSetKind> kinds,
        int moreInAll,
        string? shortfall,
        string? facingWord,
        string? facingAdvice)
    {
        var title = (string?)null;
        var message = (string?)null;
        // The first short kind in list order wins when several are short.
        var short_ = kinds.FirstOrDefault(k => k.IsShort);
        // The overall shortfall takes precedence over any short kind. With moreInAll 1 the title
        // reads "1 more photograph wanted".
        if (moreInAll > 0)
        {
            title = moreInAll == 1
                ? "1 more photograph wanted"
                : string.Create(CultureInfo.InvariantCulture, $"{moreInAll} more photographs wanted");
            message = shortfall;
        }
        else if (short_ != null)
        {
            // With Wanted 6 and Have 4, the title reads "2 more" followed by the kind's heading in
            // lower case.
            title = string.Create(CultureInfo.InvariantCulture, $"{short_.Wanted - short_.Have} more {short_.Heading.ToLowerInvariant()} wanted");
            message = "The set trains as it is. " + KindGain(short_.Framing);
        }

        if (facingAdvice == null)
        {
            return (title, message);
        }

        // The facing advice goes on a new line under the message, or becomes the message when that
        // is empty.
        if (title != null)
        {
            return (title, string.IsNullOrEmpty(message) ? facingAdvice : $"{message}{Environment.NewLine}{facingAdvice}");
        }

        // With no shortfall at all, the facing word becomes the title and the advice the message.
        return (facingWord, facingAdvice);
    }

    /// <summary>Says what training gains from more photographs of a framing.</summary>
    private static string KindGain(Framing framing) => framing switch
    {
        Framing.Closeup => "It learns the face better with them.",
        Framing.Medium => "It learns the head and shoulders better with them.",
        _ => "It learns the whole person better with them.",
    };

    /// <summary>
    /// With added 10, training 7 and willNotTrain 2, aside is 1 and the line reads "10 added, 1 set
    /// aside". Zero or less shows only the added count.
    /// </summary>
    internal static string ComposeSetAddedLine(int added, int training, int willNotTrain = 0)
    {
        var aside = added - training - willNotTrain;
        if (aside <= 0)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{added} added");
        }

        return string.Create(CultureInfo.InvariantCulture, $"{added} added, {aside} set aside");
    }

    /// <summary>The spoken summary of the set's count.</summary>
    internal static string ComposeSetCountSpoken(
        int added, int training, int wanted, int willNotTrain = 0)
    {
        var verdict = ComposeSetEnoughVerdict(training, wanted);
        // When added does not exceed training, nothing was set aside or refused, so the short form
        // is used.
        if (added <= training)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{training} will train, {verdict}");
        }

        var aside = added - training - willNotTrain;
        var asideTail = aside > 0 ? string.Create(CultureInfo.InvariantCulture, $", {aside} set aside") : string.Empty;
        var refusedTail = willNotTrain > 0 ? string.Create(CultureInfo.InvariantCulture, $", {willNotTrain} will not train") : string.Empty;
        // With added 12, training 9, willNotTrain 1 and wanted 15, this reads "9 will train of 12
        // added, 2 set aside, 1 will not train, 6 more wanted".
        return string.Create(CultureInfo.InvariantCulture, $"{training} will train of {added} added{asideTail}{refusedTail}, {verdict}");
    }

    /// <summary>
    /// "n more wanted" while the set is short, <see cref="EnoughWord"/> once it is reached.
    /// </summary>
    internal static string ComposeSetEnoughVerdict(int training, int wanted)
    {
        // A training count at or above the wanted count gives EnoughWord, never a negative number.
        var missing = wanted - training;
        return missing <= 0
            ? EnoughWord
            : string.Create(CultureInfo.InvariantCulture, $"{missing} more wanted");
    }

    internal static string ComposeSetReconcileLine(int added, int training, int wanted, int willNotTrain = 0)
    {
        var refusedClause = willNotTrain > 0 ? string.Create(CultureInfo.InvariantCulture, $" {willNotTrain} will not train.") : string.Empty;
        // With added 12, training 9, willNotTrain 1 and wanted 15, this reads "12 added. 9 will
        // train. 2 set aside. 1 will not train. 15 wanted for the set."
        return string.Create(CultureInfo.InvariantCulture, $"{added} added. {training} will train. {added - training - willNotTrain} set aside.{refusedClause} {wanted} wanted for the set.");
    }

    /// <summary>
    /// The count card: the reconcile line while some added photographs do not train, then the
    /// shortfall or the total target, then the shape warnings.
    /// </summary>
    internal static IReadOnlyList<SetCardLine> ComposeSetCountCard(
        string? shortfall,
        ReadinessTargets targets,
        IReadOnlyList<string> shape,
        int added = 0,
        int training = 0,
        int willNotTrain = 0)
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(shape);
        // The two extra slots cover the reconcile line and the shortfall or target line.
        var lines = new List<SetCardLine>(shape.Count + 2);
        // The reconcile line appears only while some added photographs do not train.
        if (added > training)
        {
            lines.Add(new SetCardLine(
                ComposeSetReconcileLine(added, training, targets.TotalMin, willNotTrain),
                false));
        }

        // A shortfall is flagged true. Otherwise the total target range is shown flagged false,
        // for example "Around 20 to 30 in total works best."
        lines.Add(shortfall != null
            ? new SetCardLine(shortfall, true)
            : new SetCardLine(
                string.Create(CultureInfo.InvariantCulture, $"Around {targets.TotalMin} to {targets.TotalMax} in total works best."),
                false));
        lines.AddRange(shape.Select(warning => new SetCardLine(warning, true)));
        return lines;
    }

    /// <summary>
    /// Reads the band's first two entries as min and max. Any framing other than closeup or medium
    /// uses the full band.
    /// </summary>
    private static (int Min, int Max) Band(ReadinessTargets targets, Framing framing)
    {
        var band = framing switch
        {
            Framing.Closeup => targets.Closeup,
            Framing.Medium => targets.Medium,
            _ => targets.Full,
        };
        return (band[0], band[1]);
    }

    /// <summary>
    /// Exact ordinal matches against two fixed texts. The first text must stay identical to the
    /// case in RecomposeSetPicture's switch, or mostly-front advice would get the one-side word.
    /// </summary>
    private static bool IsFacingWarning(string warning) =>
        string.Equals(warning, "Most of these face the camera. A few from either side would make a stronger likeness.", StringComparison.Ordinal)
        || string.Equals(warning, "Most of these face the same way. A few from the front, and from the other side, would make a stronger likeness.", StringComparison.Ordinal);

    /// <summary>
    /// Each dictionary is created on first use and keyed with PathComparer, so lookups for one
    /// source path agree with the comparer used elsewhere.
    /// </summary>
    private Dictionary<string, FixedImage> SharpenedCopies =>
        _sharpenedCopies ??= new Dictionary<string, FixedImage>(PathComparer);

    private Dictionary<string, Task> Sharpening =>
        _sharpening ??= new Dictionary<string, Task>(PathComparer);

    private Dictionary<string, string> PlainCopies =>
        _plainCopies ??= new Dictionary<string, string>(PathComparer);

    private Dictionary<string, string> SharpenProblems =>
        _sharpenProblems ??= new Dictionary<string, string>(PathComparer);

    /// <summary>
    /// Also offered when the image already trains sharpened, so the choice can still be undone
    /// after its evaluation stops suggesting a sharpen.
    /// </summary>
    internal bool OffersSharpen(DraftImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        return !image.IsMissing
            && _fixer.RepairRoot != null
            && (ImageEvaluator.OffersSharpen(image.Evaluation) || TrainsSharpened(image));
    }

    internal bool OwesRepair(string path) => _unprepared.Contains(path);

    internal bool TrainsSharpened(DraftImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Decided from where the prepared path sits relative to the repair root, not from any
        // stored flag.
        return DatasetFixService.IsSharpenedCopy(_fixer.RepairRoot, image.Path, image.PreparedPath, FoldsCase);
    }

    internal PhotographSharpen? SharpenOf(DraftImage image, bool? trainsSharpened = null)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (!OffersSharpen(image))
        {
            return null;
        }

        // A missing numeric sharpness criterion reads as 0.
        var sharpness = SharpnessOf(image.Evaluation).GetValueOrDefault();
        var sharpened = trainsSharpened ?? TrainsSharpened(image);
        // States are checked in priority order: sharpening now, a copy made here (Ready with the
        // copy's sharpness), a prepared path that is already sharpened (Ready without an after
        // value), no recorded problem (Offered), and otherwise Failed with the problem text.
        if (Sharpening.ContainsKey(image.Path))
        {
            return new PhotographSharpen(PhotographSharpenState.Sharpening, image.Path, sharpness, null, null, false, null);
        }

        if (SharpenedCopies.TryGetValue(image.Path, out var copy))
        {
            return new PhotographSharpen(PhotographSharpenState.Ready, image.Path, sharpness, copy.Analysis.Path, SharpnessOf(copy.Evaluation), sharpened, null);
        }

        if (TrainsSharpened(image))
        {
            return new PhotographSharpen(PhotographSharpenState.Ready, image.Path, sharpness, image.PreparedPath, null, sharpened, null);
        }

        if (!SharpenProblems.TryGetValue(image.Path, out var problem))
        {
            return new PhotographSharpen(PhotographSharpenState.Offered, image.Path, sharpness, null, null, false, null);
        }

        return new PhotographSharpen(PhotographSharpenState.Failed, image.Path, sharpness, null, null, false, problem);
    }

    internal async Task MakeSharpenedAsync(DraftImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (!OffersSharpen(image))
        {
            return;
        }

        // A run already pending for the same path is awaited instead of starting a second one.
        if (Sharpening.TryGetValue(image.Path, out var pending))
        {
            await pending.ConfigureAwait(true);
            return;
        }

        // During import nothing is made. The recorded wait text makes SharpenOf report Failed with
        // that text.
        if (IsImporting)
        {
            SharpenProblems[image.Path] = SharpenWaitsForArrival;
            return;
        }

        // Registered before the work starts so concurrent callers and WhenSharpenedAsync find it.
        // Asynchronous continuations keep waiters off the stack of SetResult.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Sharpening[image.Path] = done.Task;
        try
        {
            await MakeSharpenedCopyAsync(image).ConfigureAwait(true);
        }
        finally
        {
            // Runs even if making the copy throws, so waiters are always released. Waiters see a
            // completed task, never the exception.
            Sharpening.Remove(image.Path);
            done.SetResult();
        }
    }

    internal Task WhenSharpenedAsync(DraftImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // A completed task when no run is pending for the path.
        return Sharpening.TryGetValue(image.Path, out var pending) ? pending : Task.CompletedTask;
    }

    internal static string SharpenFixFor(ImageAnalysis analysis, double lift)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        var invariant = CultureInfo.InvariantCulture;
        var fix = string.Create(invariant, $"sharpen@{lift:0.000}");
        if (!string.Equals(analysis.SharpnessScope, "face", StringComparison.Ordinal)
            || analysis.Width <= 0 || analysis.Height <= 0 || analysis.FaceW <= 0 || analysis.FaceH <= 0)
        {
            return fix;
        }

        double width = analysis.Width;
        double height = analysis.Height;
        return string.Create(invariant,
            $"{fix}@{analysis.FaceX / width:0.0000}:{analysis.FaceY / height:0.0000}:{analysis.FaceW / width:0.0000}:{analysis.FaceH / height:0.0000}");
    }

    internal bool ApplySharpenChoice(DraftImage image, bool sharpened)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Returns false and changes nothing when the image already trains the way asked.
        if (TrainsSharpened(image) == sharpened)
        {
            return false;
        }

        string? prepared;
        if (sharpened)
        {
            // Choosing sharpened needs a copy made in this session.
            if (!SharpenedCopies.TryGetValue(image.Path, out var copy))
            {
                return false;
            }

            prepared = copy.Analysis.Path;
        }
        else
        {
            // Choosing plain restores the prepared path saved when sharpening was chosen, or null
            // if none was saved.
            prepared = PlainCopies.TryGetValue(image.Path, out var plain) ? plain : null;
        }

        // Every early return comes before the first change, so a false result leaves all state
        // untouched.
        var index = _draft.Images.IndexOf(image);
        if (index < 0)
        {
            return false;
        }

        // With no plain path to restore, the source is recorded as unprepared so OwesRepair
        // reports it.
        if (!sharpened && prepared == null)
        {
            _unprepared.Add(image.Path);
        }

        if (sharpened)
        {
            // Saves the current prepared path before it is replaced, so a later plain choice can
            // restore it.
            PlainCopies[image.Path] = image.PreparedPath;
        }
        else
        {
            PlainCopies.Remove(image.Path);
        }

        // The list entry is replaced with a new image rather than the old one being changed.
        _draft.Images[index] = WithPreparedPath(image, prepared);
        return true;
    }

    /// <summary>
    /// Only the properties listed here, plus analysis and evaluation, carry over to the new image.
    /// </summary>
    private static DraftImage WithPreparedPath(DraftImage previous, string? prepared) =>
        new(previous.Analysis, previous.Evaluation)
        {
            Caption = previous.Caption,
            FramingOverride = previous.FramingOverride,
            FacingOverride = previous.FacingOverride,
            Include = previous.Include,
            Choice = previous.Choice,
            IsFavourite = previous.IsFavourite,
            IsMissing = previous.IsMissing,
            PreparedPath = prepared,
            FrameSource = previous.FrameSource,
        };

    /// <summary>
    /// Returns the first "sharpness" criterion that holds a number. Non-numeric matches are
    /// skipped, and null means none was found.
    /// </summary>
    private static double? SharpnessOf(ImageEvaluation evaluation)
    {
        foreach (var criterion in evaluation.Criteria)
        {
            if (string.Equals(criterion.Key, "sharpness", StringComparison.Ordinal))
            {
                var actual = criterion.Actual;
                if (actual != null && actual.Kind == CriterionValueKind.Number)
                {
                    return actual.NumberValue;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Only fully qualified paths are probed for presence.
    /// </summary>
    internal static bool IsInSourcePresenceScope(string path) => Path.IsPathFullyQualified(path);

    internal void RecheckSourceFiles() => ScheduleSourcePresenceRefresh();

    private void ScheduleSourcePresenceRefresh()
    {
        // No probe is scheduled while importing.
        if (IsImporting)
        {
            return;
        }

        var paths = new List<string>();
        foreach (var image in _draft.Images)
        {
            if (_sourcePresenceScope(image.Path))
            {
                paths.Add(image.Path);
            }
        }

        if (paths.Count == 0)
        {
            return;
        }

        // Raising the generation makes any earlier probe's results stale, so
        // ApplySourcePresenceProbe discards them.
        var generation = ++_sourcePresenceGeneration;
        _sourcePresenceProbe = ProbeSourcePresenceAsync(generation, paths);
    }

    private async Task ProbeSourcePresenceAsync(int generation, List<string> paths, CancellationToken cancellationToken = default)
    {
        // File checks run on the thread pool, one reading per path. Because of
        // ConfigureAwait(false), the code after this await may not run on the UI thread, so
        // applying the results is posted.
        IReadOnlyList<(string Path, bool Missing)> readings = await Task.Run(() =>
        {
            var found = new (string Path, bool Missing)[paths.Count];
            for (var i = 0; i < paths.Count; i++)
            {
                var path = paths[i];
                found[i] = (path, !DraftAutosaver.SourceFileExists(path, null));
            }

            return found;
        }, cancellationToken).ConfigureAwait(false);
        if (_disposed)
        {
            return;
        }

        // Lets the probe task finish only once the results have been applied on the dispatcher,
        // and carries any exception from applying them.
        var applied = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _dispatcher.Post(() =>
        {
            try
            {
                ApplySourcePresenceProbe(generation, readings);
                applied.TrySetResult();
            }
            catch (Exception ex)
            {
                applied.TrySetException(ex);
            }
        });
        try
        {
            await applied.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_disposed && !cancellationToken.IsCancellationRequested)
        {
        }
    }

    internal int SourcePresenceGeneration => _sourcePresenceGeneration;

    /// <summary>
    /// Readings from an older generation, or arriving after dispose, are ignored.
    /// </summary>
    internal void ApplySourcePresenceProbe(int generation, IReadOnlyList<(string Path, bool Missing)> readings)
    {
        if (generation != _sourcePresenceGeneration || _disposed)
        {
            return;
        }

        var changed = false;
        foreach (var (path, missing) in readings)
        {
            // Every image is compared with every reading under PathComparison, so all images
            // sharing a path are updated.
            foreach (var image in _draft.Images)
            {
                if (string.Equals(image.Path, path, PathComparison) && missing != image.IsMissing)
                {
                    image.IsMissing = missing;
                    changed = true;
                }
            }
        }

        // PostSync runs only when at least one missing flag actually flipped.
        if (!changed)
        {
            return;
        }

        PostSync();
    }
}
