/*
 * Mirrors one kept section of a recording into a card: it holds every word the section may grow to
 * and copies the screen's current TimelinePart onto them. Trimming, inclusion, word edits and
 * playback are all passed to the screen, which answers by handing a new part back through Update.
 * PartWordViewModel sends its Fix, Commit and Cancel commands to its owning part, which keeps at
 * most one word in Fixing at a time. The captions are computed from IsTrimming, TrimRefusal and
 * Fixing, and the generated setters of those three raise change notices for every caption that
 * reads them.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calletec.Core.Speech;

namespace DradeDor.Sections.Library.Voice;

/// <summary>
/// One of the parts the learner chose to keep, owning its words and answering back when the
/// learner trims, so the heading, the length and the caption all move the instant an edge does.
///
/// The boundaries are not the part's own: the screen decides them, and the part is brought
/// up to date through <see cref="Update"/> whenever they change.
/// </summary>
public sealed partial class PartViewModel : ObservableObject
{
    /// <summary>
    /// The screen owns the boundaries, inclusion, trimming, word edits and playback; this class
    /// only forwards requests to it and shows what it sends back.
    /// </summary>
    private readonly VoiceViewModel _screen;
    private readonly RecordingAnalysis _analysis;
    /// <summary>
    /// Replaced on every Update, and every timing and text property reads from it, so those
    /// properties are only as current as the last part the screen handed in.
    /// </summary>
    private TimelinePart _part;

    /// <summary>
    /// The listed properties are computed, so these attributes are what makes a binding to them
    /// refresh when the field changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TrimCaption), nameof(ShowsTrimCaption), nameof(ShowsCaption), nameof(IsEditing))]
    private bool _isTrimming;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TrimCaption))]
    private string? _trimRefusal;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FixCaption), nameof(ShowsFixCaption), nameof(ShowsTrimCaption), nameof(ShowsCaption), nameof(IsEditing))]
    private PartWordViewModel? _fixing;

    /// <summary>Every word the part may grow to, kept or not.</summary>
    public ObservableCollection<PartWordViewModel> Words { get; } = new();

    public PartViewModel(VoiceViewModel screen, TimelinePart part, RecordingAnalysis analysis)
    {
        _screen = screen;
        _analysis = analysis;
        _part = part;

        // The range is fixed here from the first part and never changes afterwards, so later trims
        // can only move inside it; a part over words 10 to 14 yields five word models with Index
        // 10 to 14.
        PickedFirst = part.FirstWord; PickedLast = part.LastWord;
        for (var i = PickedFirst; i <= PickedLast; i++)
            Words.Add(new PartWordViewModel(this, i, analysis.Words[i].Text.Trim()));

        // Sets the kept and edge flags for the starting part and takes its word texts.
        Update(part);
    }

    /// <summary>Zero-based position among the parts kept, which is what a part is played by.</summary>
    public int Index => _part.Index;

    /// <summary>One-based, as the learner counts parts, which is what the heading shows.</summary>
    public int Number => _part.Index + 1;

    /// <summary>The heading on the part's card.</summary>
    public string Label => VoiceCopy.PartLabel(Number);

    /// <summary>The first word of the recording this part is allowed to grow to.</summary>
    public int PickedFirst { get; }

    /// <summary>The last word of the recording this part is allowed to grow to.</summary>
    public int PickedLast { get; }

    /// <summary>Where it begins in the recording, in seconds.</summary>
    public double Start => _part.Start;

    /// <summary>How long it is, in seconds.</summary>
    public double Seconds => _part.Seconds;

    /// <summary>Where the part begins and ends, stated in clock time rather than seconds.</summary>
    public string Edges => $"{VoiceCopy.Clock(TimeSpan.FromSeconds(_part.Start))} to {VoiceCopy.Clock(TimeSpan.FromSeconds(_part.End))}";

    /// <summary>The length of the part, as it is announced.</summary>
    public string LengthText => $"{VoiceCopy.Seconds(_part.Seconds)} s";

    /// <summary>The name the play button announces.</summary>
    public string PlayName => "Play part " + Number.ToString(System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>The part's words, as one text.</summary>
    public string Transcript => _part.Transcript;

    /// <summary>
    /// Whether the part is one of those kept.  Assignable so the list can bind to it; what a
    /// change means is the screen's, which is why the setter only calls back rather than
    /// changes anything itself.
    /// </summary>
    public bool Included
    {
        get => _part.Included;
        set
        {
            // Nothing changes here, so the check box keeps showing _part.Included until the screen
            // hands in a new part through Update.
            if (value != _part.Included)
                _screen.SetIncluded(this, value);
        }
    }

    /// <summary>What the learner is told about the trim, which a refusal replaces until the trim is closed.</summary>
    public string TrimCaption => TrimRefusal ?? VoiceCopy.TrimCaption(_part.Seconds, _screen.Shortest, _screen.Longest);

    /// Only while trimming, and only while no word is being fixed.
    public bool ShowsTrimCaption => IsTrimming && Fixing is null;

    /// What the learner is told about the word being fixed, while a word is being fixed.
    public string? FixCaption => Fixing is null ? null : VoiceCopy.FixCaption(Fixing.Heard);

    /// Only while a word is being fixed.
    public bool ShowsFixCaption => Fixing is not null;

    /// Whichever caption is meaningful right now, or nothing at all.
    public bool ShowsCaption => ShowsTrimCaption || ShowsFixCaption;

    /// <summary>Whether anything is asking for attention, which draws the eye down the list.</summary>
    public bool IsEditing => IsTrimming || Fixing is not null;

    /// <summary>
    /// Brings the part up to the state the screen now holds it in: marks which words are kept
    /// and which stand at the edges, takes the current text of the kept words, and announces
    /// every property as changed.
    /// </summary>
    internal void Update(TimelinePart part)
    {
        _part = part;
        foreach (var word in Words)
        {
            // For a part now over words 12 to 13 out of picked words 10 to 14, words 10, 11 and 14
            // become not kept, word 12 gets IsStart and word 13 gets IsEnd.
            word.IsKept = word.Index >= part.FirstWord && word.Index <= part.LastWord;
            // part.Words is indexed from the part's own first word, so word 13 takes
            // part.Words[1]; words outside the part keep whatever text they last had.
            word.Text = part.FirstWord <= word.Index && word.Index <= part.LastWord
                ? part.Words[word.Index - part.FirstWord]
                : word.Text;
            word.IsStart = word.Index == part.FirstWord;
            word.IsEnd = word.Index == part.LastWord;
        }
        // An empty property name tells listeners that every property may have changed, which
        // refreshes the timing, heading and caption bindings in one notice.
        OnPropertyChanged(string.Empty);
    }

    // ---- Actions -------------------------------------------------------------------------

    [RelayCommand]
    private void ToggleTrim()
    {
        IsTrimming = !IsTrimming;
        // Clearing the refusal on both opening and closing brings back the computed limits
        // caption.
        TrimRefusal = null;
    }

    /// <summary>
    /// StartIn moves the first edge one word later and shrinks the part; StartOut moves it one word
    /// earlier and grows it. EndIn and EndOut do the same to the last edge.
    /// </summary>
    [RelayCommand]
    private void StartIn() => TrimTo(_part.FirstWord + 1, _part.LastWord);

    [RelayCommand]
    private void StartOut() => TrimTo(_part.FirstWord - 1, _part.LastWord);

    [RelayCommand]
    private void EndIn() => TrimTo(_part.FirstWord, _part.LastWord - 1);

    [RelayCommand]
    private void EndOut() => TrimTo(_part.FirstWord, _part.LastWord + 1);

    /// <summary>
    /// Asks the screen to trim this part to the given words.  Bounds outside the words the
    /// part was picked from are ignored; otherwise whatever refusal the screen gives is
    /// shown in the caption.
    /// </summary>
    public void TrimTo(int first, int last)
    {
        // The trim panel is opened even when the request is dropped below.
        IsTrimming = true;

        // With PickedFirst at 10 and the first word at 11, one StartOut asks for 10 and goes
        // through, and the next asks for 9 and is dropped without changing the caption. The first
        // > last check stops a one-word part from shrinking to nothing.
        if (first < PickedFirst || last > PickedLast || first > last)
            return;

        // A null answer brings back the computed caption. The notice is raised by hand because the
        // generated setter stays silent when the refusal does not change, for example null to
        // null.
        TrimRefusal = _screen.Trim(this, first, last);
        OnPropertyChanged(nameof(TrimCaption));
    }

    [RelayCommand]
    private void Play() => _screen.PlayPart(this);

    internal void BeginFix(PartWordViewModel word)
    {
        // Starting on another word closes the previous word's editor without committing it.
        if (Fixing is { } current && !ReferenceEquals(current, word))
            current.IsEditing = false;

        Fixing = word;
        // Editing starts from the current text, which may already be a correction.
        word.EditText = word.Text;
        word.IsEditing = true;
    }

    internal void EndFix(PartWordViewModel word, bool keep)
    {
        // The screen is only asked when the edit is kept, and a false answer leaves IsFixed as it
        // was. The comparison is ordinal on the trimmed edit, so retyping the heard word clears
        // the mark, while a change of case alone counts as a fix.
        if (keep && _screen.EditWord(word.Index, word.EditText ?? string.Empty))
            word.IsFixed = !string.Equals(word.Heard, word.EditText?.Trim(), StringComparison.Ordinal);

        word.IsEditing = false;
        // Fixing is only cleared when this word is the one being fixed, so ending the edit on an
        // older word leaves a newer one open.
        if (ReferenceEquals(Fixing, word))
            Fixing = null;
    }
}

/// <summary>
/// One word within a part: its text, whether it has been fixed or is being fixed, whether
/// the part keeps it and whether it is the part's first or last word.
/// </summary>
public sealed partial class PartWordViewModel : ObservableObject
{
    /// <summary>
    /// The owning part, through which all fix commands go so that it can track which word is being
    /// fixed.
    /// </summary>
    private readonly PartViewModel _part;

    [ObservableProperty] private string _text;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FixedTip))] private bool _isFixed;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string? _editText;
    /// <summary>
    /// Stays true until the part's constructor runs Update, which sets it from the part's edges.
    /// </summary>
    [ObservableProperty] private bool _isKept = true;
    [ObservableProperty] private bool _isStart;
    [ObservableProperty] private bool _isEnd;

    public PartWordViewModel(PartViewModel part, int index, string heard)
    {
        _part = part;
        Index = index;
        Heard = heard;
        // Starts as the heard text; Update replaces it with the part's own text whenever this word
        // is kept.
        _text = heard;
    }

    /// <summary>Where this word stands in the recording.</summary>
    public int Index { get; }

    /// <summary>What the word was heard as, to be told apart from a correction.</summary>
    public string Heard { get; }

    /// <summary>What to say about a word that has been fixed, or nothing at all if it has not.</summary>
    public string? FixedTip => IsFixed ? VoiceCopy.FixedTip(Heard) : null;

    // ---- Fixing --------------------------------------------------------------------------

    [RelayCommand]
    private void Fix() => _part.BeginFix(this);

    /// <summary>
    /// Commit and Cancel both close the editor, but only Commit sends the edit to the screen.
    /// </summary>
    [RelayCommand]
    private void Commit() => _part.EndFix(this, keep: true);

    [RelayCommand]
    private void Cancel() => _part.EndFix(this, keep: false);
}
