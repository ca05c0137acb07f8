/*
 * Presents one photograph from the wizard's shared draft as a review tile: its thumbnail, file
 * name, verdict words, spoken help text and keep, favourite and removal switches. The tile wraps
 * the shared DraftImage instead of copying it, and derives most of its wording from that image on
 * each read. It keeps its own snapshot of the evaluation, missing state and framing it last drew.
 * RestateVerdict and RestatePresence compare that snapshot with the image and raise change notices
 * only for what moved. The spoken tip is cached and rebuilt after RestateTip clears it, so every
 * input the tip reads must pass through that method when it changes.
 */
using System;
using System.IO;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Wizard;
using DradeDor.Wizard.FolderBrowsing;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// One photograph in the New likeness review: a thumbnail, its file name and
/// its verdict, with a Keep in this set/Set aside switch and an Exclude
/// action. The view model wraps the wizard's shared image rather than
/// copying it, so a change made here is the change the other wizard steps
/// see.
/// </summary>
public sealed partial class NewLikenessTileViewModel : ObservableObject
{
    /// <summary>
    /// Held by reference to the wizard's own image for the tile's whole life, so every derived
    /// property reads that image's current state.
    /// </summary>
    private readonly DraftImage _image;

    /// <summary>
    /// The evaluation and missing state the tile last drew its wording
    /// from. A worker re-read sits outside the wizard's change signal, so
    /// the sheet compares these with what the image now holds when it
    /// notices the re-read and restates only a changed verdict.
    /// </summary>
    private ImageEvaluation _drawn;
    /// <summary>
    /// Paired with _drawn; RestatePresence checks it to decide whether any presence-dependent
    /// wording needs a notice.
    /// </summary>
    private bool _drawnMissing;

    /// <summary>
    /// The framing the tile last drew its heading from. Its wording reads
    /// the effective framing, which a rule applied or removed after a
    /// fresh read changes while the evaluation underneath stays the one
    /// the image already drew.
    /// </summary>
    private Framing _drawnFraming;

    /// <summary>
    /// The coverage the train poster last printed this photograph's advice
    /// from. A coverage bar sheet draws its texts before it shows, so one
    /// already in view names an old standing, and the rows noticing the
    /// new one restate ahead of the bars they derived from it. The poster
    /// holds the latest until the valuation notices the same standing and
    /// supplies a fresh coverage and re-writes the whole lot together, so
    /// a name already standing here is one no bar sheet shows against.
    /// </summary>
    private SelectionDetail _curation;

    // The thumbnail decoding is the section's concern; the collection that
    // owns the tiles sets these two from the view's width and per-tile decode.
    internal int ThumbnailWidth { get; set; }

    /// <summary>
    /// The tile's portrait, decoded where the poster's shared one was
    /// declined: a format the running machine's codecs know but the poster
    /// does not, read here through Avalonia instead. The row
    /// shows this before the generic placeholder, so only a photograph to
    /// which both the poster and Avalonia turned away shows no portrait.
    /// </summary>
    [ObservableProperty]
    private IImage _thumbnail;

    /// <summary>
    /// What naming a format beside the decline said, when naming it was
    /// true — beside anything the refusal already named — so the caption
    /// does not repeat a makes-sense answer with a wrong-format one. The
    /// worker has a reader only for the formats the poster found declined,
    /// so a named format normally leaves the refusal standing and the row
    /// carries what the caption would have.
    /// </summary>
    private string _formatWithoutReader;

    /// <summary>
    /// What the caption and read-aloud give when neither the poster, a
    /// reader nor a format name could say why a photograph went to nothing,
    /// naming the exact thing missing, rather than the
    /// blank a refusal with no recorded answer left otherwise.
    /// </summary>
    public string NoReaderText
    {
        // A missing photograph always gives null here, even with a format recorded. Otherwise a
        // recorded format name yields the sentence, and no recorded name yields null.
        get => IsMissing ? null : _formatWithoutReader is { } format ? NoReaderWords(format) : null;
    }

    /// <summary>
    /// A format name of X gives "No reader for X." The same wording is reachable from outside the
    /// tile through this static method.
    /// </summary>
    internal static string NoReaderWords(string format) => $"No reader for {format}.";

    /// <summary>
    /// Notes that nothing decoded this photograph, so the caption can name
    /// a format nothing read rather than repeat the poster's makes-sense
    /// answer. The format comes from the metadata Ok read alone, never a
    /// decode, so naming it here completes a sentence. The line changes
    /// only with the decode, so the common path restates nothing.
    /// </summary>
    internal void NoteNothingToDraw()
    {
        // A decoded thumbnail means something did read the photograph, so there is nothing to
        // note.
        if (Thumbnail is not null)
        {
            return;
        }
        // When the analysis did not succeed the name is null, which clears any earlier note
        // through the comparison below.
        string name = _image.Analysis.Ok ? InAppDecoder.FormatInAnalysis(_image.Analysis.Format) : null;
        // An unchanged name, including null against null, returns before raising a notice, so
        // repeated calls from the per-tile decode cost nothing.
        if (string.Equals(name, _formatWithoutReader, StringComparison.Ordinal))
        {
            return;
        }
        // The field is set before the notice, so a binding that reads NoReaderText on the notice
        // sees the new name.
        _formatWithoutReader = name;
        OnPropertyChanged(nameof(NoReaderText));
    }

    // A portrait that arrives after all clears the note that nothing read it.
    partial void OnThumbnailChanged(IImage value)
    {
        // A null thumbnail leaves the note as it stands, and a thumbnail with no note raises
        // nothing.
        if (value is not null && _formatWithoutReader is not null)
        {
            _formatWithoutReader = null;
            OnPropertyChanged(nameof(NoReaderText));
        }
    }

    /// <summary>
    /// The one line the train approach readies the part with and the tile
    /// reads aloud — the shared wording on the card, so the chip names the
    /// same reason the reading gives.
    /// </summary>
    public PhotographTip Tip => _tip ??= PhotographTipText.For(_image, WillTrain, _curation);
    /// <summary>
    /// Cache for Tip; it is built on first read from the image, WillTrain and _curation, and is
    /// emptied only by RestateTip.
    /// </summary>
    private PhotographTip _tip;

    /// <summary>
    /// Whether the card shows the advice nameplate: a photograph going in
    /// that the set has advice about. A photograph set aside keeps it in
    /// hiding.
    /// </summary>
    public bool HasAdvice => WillTrain && PhotographTipText.HasAdvice(_image, _curation);

    /// <summary>
    /// Takes in the standing the train poster last set its advice for, so the
    /// row restates a moment the whole reading moves and not only the one that
    /// changes its reason; null covers a reading still in progress, for then
    /// there are no bars in view and nothing to stay level with.
    /// </summary>
    internal void NoteCuration(SelectionDetail curation)
    {
        // Equals also handles null on either side, so going from no curation to none again raises
        // nothing.
        if (Equals(_curation, curation))
        {
            return;
        }
        // The field changes before RestateTip so that the rebuilt tip and the derived words read
        // the new curation.
        _curation = curation;
        RestateTip();
        OnPropertyChanged(nameof(HasAdvice));
        OnPropertyChanged(nameof(StatusWord));
        OnPropertyChanged(nameof(StateWord));
        OnPropertyChanged(nameof(HasStateWord));
        OnPropertyChanged(nameof(VisibleReason));
        OnPropertyChanged(nameof(ReviewHelpText));
    }

    /// <summary>
    /// The cache is cleared before the Tip notice, so a binding that reads Tip on the notice gets a
    /// freshly built tip. VisibleReason and ReviewHelpText both read Tip and are restated with it.
    /// </summary>
    private void RestateTip()
    {
        _tip = null;
        OnPropertyChanged(nameof(Tip));
        OnPropertyChanged(nameof(VisibleReason));
        OnPropertyChanged(nameof(ReviewHelpText));
    }

    /// <summary>
    /// The image behind the tile — the wizard's own, so an exclusion or a
    /// re-take from another step shows here, and a change made here is the
    /// change the other steps see.
    /// </summary>
    internal DraftImage Image => _image;

    /// <summary>
    /// Seeds the switch fields and the drawn snapshot from the image. The first RestateVerdict then
    /// finds no change unless the image moved after construction.
    /// </summary>
    public NewLikenessTileViewModel(DraftImage image)
    {
        // A null image throws ArgumentNullException before any field is set.
        ArgumentNullException.ThrowIfNull(image);
        _image = image;
        _willTrain = image.WillTrain;
        _isFavourite = image.IsFavourite;
        // These three fields are the baselines that RestateVerdict and RestatePresence compare
        // against.
        _drawn = image.Evaluation;
        _drawnMissing = image.IsMissing;
        _drawnFraming = image.EffectiveFraming;
    }

    /// <summary>
    /// Puts in front of the tile a choice the wizard made on its own — a
    /// reconciliation that runs after the ruleset is curated can land a
    /// photograph in or out while this page is showing.
    /// </summary>
    public void RestateChoice()
    {
        // Takes the image's current choice first; the notices below then make every binding read
        // it again.
        WillTrain = _image.WillTrain;
        OnPropertyChanged(nameof(WillTrain));
        OnPropertyChanged(nameof(ChoiceLabel));
        OnPropertyChanged(nameof(Chosen));
    }

    /// <summary>
    /// Restates a verdict the image drew afresh without re-visiting the tile:
    /// a read that finished after the collection had drawn, so the tile's
    /// read-aloud and the offers it places read this time, and a change to
    /// how the photograph should be framed, so the tile's own heading and the
    /// group it sits in agree. Comparing what the tile last drew with what the
    /// image now holds finds every change since the tile's last word; a change
    /// the tile had already restated finds nothing new and writes nothing.
    /// </summary>
    public void RestateVerdict()
    {
        // The evaluations are compared by reference. A re-read that stores a new evaluation object
        // counts as a change even when its content matches, and the same object counts as no
        // change.
        bool criteriaChanged = !ReferenceEquals(_drawn, _image.Evaluation);
        bool missingChanged = _drawnMissing != _image.IsMissing;
        // Framing is compared by value, so a rule that moves the effective framing is seen even
        // when the evaluation object stays the same.
        bool framingChanged = _drawnFraming != _image.EffectiveFraming;
        // Nothing moved since the last restatement, so nothing is raised and repeated calls are
        // cheap.
        if (!criteriaChanged && !missingChanged && !framingChanged)
        {
            return;
        }
        // Each branch stores its new baseline before raising, so a second call right after finds
        // nothing further to restate.
        if (framingChanged)
        {
            _drawnFraming = _image.EffectiveFraming;
            OnPropertyChanged(nameof(Framing));
            OnPropertyChanged(nameof(KindWord));
            OnPropertyChanged(nameof(StatusWord));
            OnPropertyChanged(nameof(HasAdvice));
            RestateTip();
        }
        if (criteriaChanged)
        {
            // Score, the refusal flags and the words all read _image.Evaluation, so they are
            // raised after the baseline moves.
            _drawn = _image.Evaluation;
            OnPropertyChanged(nameof(Score));
            OnPropertyChanged(nameof(CannotTrain));
            OnPropertyChanged(nameof(ShowsRefusal));
            OnPropertyChanged(nameof(CanRuleOn));
            OnPropertyChanged(nameof(CanFavourite));
            // A curation that found the photograph's kind wrong re-reads the
            // evaluation, and the verdict's framing line follows the
            // overridden grouping rather than the photograph's own shape —
            // the same change the framing comparison reports, restated here
            // too so the caption and read-aloud hold the settled framing in
            // the one restatement the change costs.
            OnPropertyChanged(nameof(Framing));
            OnPropertyChanged(nameof(KindWord));
            OnPropertyChanged(nameof(StatusWord));
            OnPropertyChanged(nameof(StateWord));
            OnPropertyChanged(nameof(HasStateWord));
            OnPropertyChanged(nameof(VisibleReason));
            OnPropertyChanged(nameof(HasAdvice));
            RestateTip();
        }
        // RestatePresence checks and stores the missing baseline itself, so the state is updated
        // in one place whichever path reaches it.
        if (missingChanged)
        {
            RestatePresence();
        }
    }

    /// <summary>
    /// Restates a missing state the image drew afresh without the verdict
    /// around it changing — a device removed or put back.
    /// </summary>
    internal void RestatePresence()
    {
        // Returns without notices when the missing state already matches, which is the case when
        // RestateVerdict found no change in it.
        if (_drawnMissing == _image.IsMissing)
        {
            return;
        }
        // Presence feeds nearly every capability and word on the tile, so the whole set is raised.
        // The tip is rebuilt last because its cleared cache must be rebuilt from the new state.
        _drawnMissing = _image.IsMissing;
        OnPropertyChanged(nameof(IsMissing));
        OnPropertyChanged(nameof(CannotTrain));
        OnPropertyChanged(nameof(ShowsRefusal));
        OnPropertyChanged(nameof(CanChoose));
        OnPropertyChanged(nameof(CanOpen));
        OnPropertyChanged(nameof(CanFavourite));
        OnPropertyChanged(nameof(OffersFavourite));
        OnPropertyChanged(nameof(CanRuleOn));
        OnPropertyChanged(nameof(StatusWord));
        OnPropertyChanged(nameof(StateWord));
        OnPropertyChanged(nameof(HasStateWord));
        OnPropertyChanged(nameof(VisibleReason));
        OnPropertyChanged(nameof(NoReaderText));
        OnPropertyChanged(nameof(HasAdvice));
        RestateTip();
    }

    /// <summary>
    /// Besides these notices, the generated setter calls OnWillTrainChanged, which empties the tip
    /// cache, since the tip is built with WillTrain.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChoiceLabel))]
    [NotifyPropertyChangedFor(nameof(Chosen))]
    [NotifyPropertyChangedFor(nameof(HasAdvice))]
    [NotifyPropertyChangedFor(nameof(StatusWord))]
    [NotifyPropertyChangedFor(nameof(StateWord))]
    [NotifyPropertyChangedFor(nameof(HasStateWord))]
    [NotifyPropertyChangedFor(nameof(VisibleReason))]
    [NotifyPropertyChangedFor(nameof(ReviewHelpText))]
    private bool _willTrain;

    /// <summary>
    /// Without this the tip and the read-aloud would keep the wording built for the previous
    /// choice.
    /// </summary>
    partial void OnWillTrainChanged(bool value) => RestateTip();

    /// <summary>
    /// Only the favourite capability and its label depend on this flag. A refused photograph stays
    /// favouritable while the flag is true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanFavourite))]
    [NotifyPropertyChangedFor(nameof(FavouriteLabel))]
    private bool _isFavourite;

    /// <summary>
    /// Marking for removal outranks the keep choice in StatusWord and StateWord, and it also flips
    /// RemovalLabel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RemovalLabel))]
    [NotifyPropertyChangedFor(nameof(StatusWord))]
    [NotifyPropertyChangedFor(nameof(StateWord))]
    [NotifyPropertyChangedFor(nameof(HasStateWord))]
    [NotifyPropertyChangedFor(nameof(VisibleReason))]
    [NotifyPropertyChangedFor(nameof(ReviewHelpText))]
    private bool _isMarkedForRemoval;

    /// <summary>
    /// Only reaches the words while WillTrain is true; a refused, missing or marked photograph
    /// never shows it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusWord))]
    [NotifyPropertyChangedFor(nameof(StateWord))]
    [NotifyPropertyChangedFor(nameof(HasStateWord))]
    [NotifyPropertyChangedFor(nameof(VisibleReason))]
    [NotifyPropertyChangedFor(nameof(ReviewHelpText))]
    private bool _isRepaired;

    /// <summary>
    /// Ranks below IsRepaired in the words. A photograph that is both repaired and a close-up copy
    /// reads "Repaired".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusWord))]
    [NotifyPropertyChangedFor(nameof(StateWord))]
    [NotifyPropertyChangedFor(nameof(HasStateWord))]
    [NotifyPropertyChangedFor(nameof(VisibleReason))]
    [NotifyPropertyChangedFor(nameof(ReviewHelpText))]
    private bool _isCloseUpCopy;

    /// <summary>
    /// KeepLabel is reused as the removal action's undo word once a photograph is marked.
    /// </summary>
    internal const string KeepLabel = "Keep in this set";
    internal const string LeaveOutLabel = "Set aside";

    /// <summary>
    /// The toggle's word for a photograph the set has set aside, so an
    /// accidental Set aside has somewhere back: the label changes with
    /// WillTrain.
    /// </summary>
    internal const string TrainOnLabel = "Train on this";

    /// <summary>
    /// A kept photograph offers "Set aside", and a set-aside one offers "Train on this" as its way
    /// back.
    /// </summary>
    public string ChoiceLabel => WillTrain ? LeaveOutLabel : TrainOnLabel;

    /// <summary>
    /// Only a missing photograph blocks the choice; a refused one can still be chosen.
    /// </summary>
    public bool CanChoose => !IsMissing;

    /// <summary>
    /// Read from the current evaluation, so it follows a re-read that replaces the evaluation.
    /// </summary>
    public string Path => _image.Evaluation.Path;

    /// <summary>
    /// The file's own name, the most a small tile can show of a long path.
    /// </summary>
    public string FileName => PathLeaf.Of(Path);

    /// <summary>
    /// Taken from the current evaluation, which is why RestateVerdict raises it when the evaluation
    /// changes.
    /// </summary>
    public int Score => _image.Evaluation.IdealScore;

    /// <summary>
    /// Mirrors a photograph no model would train on, so an image set aside
    /// only because training would refuse it reads differently from one the
    /// app recommends setting aside.
    /// </summary>
    public bool CannotTrain => !_image.CanTrain;

    /// <summary>
    /// Whether the tile dulls the photograph and carries the reason as a
    /// chip. A photograph that went to nothing shows its chip too, but
    /// without the dimming — the photograph is intact, only out of reach.
    /// </summary>
    public bool ShowsRefusal => CannotTrain && !IsMissing;

    /// <summary>
    /// A photograph that went to nothing where it was meant to go: on a
    /// removable that has been unplugged, and not moved from the list. Its
    /// verdict no longer describes it, so the tile shows the reason instead.
    /// </summary>
    public bool IsMissing => _image.IsMissing;

    /// <summary>
    /// The framing the group this photograph diverged to declares, drawn in
    /// the word the group wears and read as the tile's kind. A photograph
    /// with no look of its own wears the set's grouping as its own fallback.
    /// </summary>
    public Framing Framing => _image.EffectiveFraming;

    /// <summary>
    /// The facing the group this photograph diverged to declares;
    /// a photograph with no look of its own wears the set's
    /// grouping as its own fallback.
    /// </summary>
    public string Facing => _image.EffectiveFacing;

    /// <summary>
    /// Whether the photograph can be opened; a missing one cannot, its way
    /// back being the drive reconnected.
    /// </summary>
    public bool CanOpen => !IsMissing;

    /// <summary>
    /// What a screen reader says the tile is. A missing one
    /// leads with that — there is no verdict to report on a photograph that
    /// is not there — and every other tile gives its standing in the same
    /// plain words the caption prints.
    /// </summary>
    public string StatusWord
    {
        // The checks run in a fixed priority: missing, refusal, marked, then the keep state, and
        // only then the drop wording. For example, a photograph that is both refused and marked
        // reads the refusal word.
        get
        {
            if (IsMissing)
            {
                return MissingWord;
            }
            if (CannotTrain)
            {
                return RefusalWord(_image);
            }
            if (IsMarkedForRemoval)
            {
                return MarkedWord;
            }
            if (WillTrain)
            {
                if (IsRepaired)
                {
                    return RepairedWord;
                }
                // A kept photograph with neither flag reads its framing word, the same text
                // KindWord gives.
                return IsCloseUpCopy ? CloseUpCopyWord : PhotographVerdictText.FramingText(Framing);
            }
            // The drop's plain words name the group's own kind rather than a
            // bare "no face".
            return PhotographVerdictText.DropWord(_curation, Framing);
        }
    }

    /// <summary>
    /// The one sighted, secondary state word for a non-default model status.
    /// Body and portrait kind badges are classification, not model choice;
    /// null means the general framing badge carries no extra copy.
    /// </summary>
    public string StateWord
    {
        // Follows the same priority as StatusWord. It differs only in that a plain kept photograph
        // gives null and a set-aside one gives "Set aside" instead of the drop wording.
        get
        {
            if (IsMissing)
            {
                return MissingWord;
            }
            if (CannotTrain)
            {
                return RefusalWord(_image);
            }
            if (IsMarkedForRemoval)
            {
                return MarkedWord;
            }
            if (WillTrain)
            {
                if (IsRepaired)
                {
                    return RepairedWord;
                }
                // Null here makes HasStateWord false, so a plain kept photograph shows only its
                // kind badge.
                return IsCloseUpCopy ? CloseUpCopyWord : null;
            }
            return LeaveOutLabel;
        }
    }

    /// <summary>
    /// Computed from StateWord on every read, which is why each StateWord notice is paired with
    /// this one.
    /// </summary>
    public bool HasStateWord => StateWord is not null;

    /// <summary>
    /// Body or portrait, not a model choice: the normal classification badge.
    /// It may be shown as sighted secondary copy, without becoming a status
    /// word that repeats the same picture in several places.
    /// </summary>
    public string KindWord => PhotographVerdictText.FramingText(Framing);

    /// <summary>
    /// The reason shown beside the tile: a photograph set aside gives the
    /// tip's why when it has one, and otherwise the status word.
    /// </summary>
    public string VisibleReason =>
        WillTrain ? StatusWord : Tip.Why is { Length: > 0 } why ? why : StatusWord;

    /// <summary>
    /// The full read-aloud: the tip's spoken line, followed for a photograph
    /// set aside by the visible reason when the line does not already hold it.
    /// </summary>
    public string ReviewHelpText
    {
        get
        {
            // The tip's spoken line is the base of the read-aloud. A kept photograph gets nothing
            // added to it.
            string baseline = Tip.Spoken;
            // The reason is appended only when it is not already inside the spoken line. For
            // example, a spoken line "Blurry photo. Too small" with reason "Too small" stays as it
            // is.
            if (WillTrain || VisibleReason.Length <= 0 || baseline.Contains(VisibleReason, StringComparison.Ordinal))
            {
                return baseline;
            }

            // With spoken line "A" and reason "B" the result is "A B". With an empty spoken line
            // it is just "B".
            return string.IsNullOrEmpty(baseline) ? VisibleReason : $"{baseline} {VisibleReason}";
        }
    }

    /// <summary>
    /// The removal action's label: Take out of set, or the word that keeps the
    /// photograph once it is marked for removal.
    /// </summary>
    public string RemovalLabel => IsMarkedForRemoval ? KeepLabel : "Take out of set";

    /// <summary>
    /// Holds the same text as LeaveOutLabel.
    /// </summary>
    internal const string SetAsideWord = "Set aside";

    /// <summary>
    /// The dialog's verdict words: blocking reasons follow the
    /// model's criteria order, and an unusable photograph no step flags
    /// binds the generic.
    /// </summary>
    internal const string RepairedWord = "Repaired";
    /// <summary>
    /// Status words for the non-refusal states, matched in priority order by StatusWord and
    /// StateWord.
    /// </summary>
    internal const string CloseUpCopyWord = "Close-up copy";
    internal const string MarkedWord = "Marked";
    internal const string MissingWord = "Missing";
    /// <summary>
    /// The fallback for a refusal with no recognised failing criterion, or with no failing
    /// criterion at all.
    /// </summary>
    internal const string UnusableWord = "Not usable";

    /// <summary>
    /// Walks the criteria in their stored order and names the first one that applies and falls
    /// short. That order decides which failure a photograph with several shows.
    /// </summary>
    internal static string RefusalWord(DraftImage image)
    {
        // The model's criteria order is also the dialog's word order: a photograph failing
        // both framing and resolution names the one the model reads first.
        foreach (Criterion criterion in image.Evaluation.Criteria)
        {
            // A criterion that does not apply, or that meets its minimum, never names the refusal.
            if (!criterion.Applicable || criterion.MeetsMin)
            {
                continue;
            }
            // The switch returns on the first failing criterion, so later failures are never
            // named. An unrecognised key gives the generic word instead of going on to the next
            // criterion.
            return criterion.Key switch
            {
                "readable" => "Unreadable",
                "resolution" => "Too small",
                // Offline "no face detected" matches the read badge's wording so that
                // the offline verdict names the failure without the face detector.
                "faceSize" => criterion.Note is "no face detected" ? "No face" : "Face too small",
                "sharpness" => "Not sharp",
                // A fold that found no face names that; any other count names the
                // extra face.
                "singleFace" => criterion.Actual is { Kind: CriterionValueKind.Number, NumberValue: 0d } ? "No face" : "Two faces",
                "format" => "Wrong format",
                "textOverlay" => "Has a caption",
                "aspect" => "Too narrow",
                _ => UnusableWord,
            };
        }
        // Reached when CanTrain is false yet every applicable criterion meets its minimum, and
        // also for an empty criteria list.
        return UnusableWord;
    }

    /// <summary>
    /// Whether the tile can be put together with favourites. A missing
    /// photograph cannot; one the model would refuse can only while it is
    /// already a favourite, so removing it stays possible.
    /// </summary>
    public bool CanFavourite => !IsMissing && (!CannotTrain || IsFavourite);

    /// <summary>
    /// Whether the tile offers the favourite word at all; a missing photograph
    /// states missing instead.
    /// </summary>
    public bool OffersFavourite => !IsMissing;

    /// <summary>
    /// The label names the action the switch will take, not the current state.
    /// </summary>
    public string FavouriteLabel => IsFavourite ? "Remove favourite" : "Favourite";

    /// <summary>
    /// Whether the tile can be ruled on: only a photograph the model could
    /// train on.
    /// </summary>
    public bool CanRuleOn => !CannotTrain;

    /// <summary>
    /// The nullable type carries the plain WillTrain value; it is never null here.
    /// </summary>
    public bool? Chosen => WillTrain;
}
