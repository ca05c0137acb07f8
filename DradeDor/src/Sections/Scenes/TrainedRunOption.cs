/*
 * Wraps one trained run for a likeness picker. It passes the run's fields through as properties
 * and adds two settings the owner holds: a kept name, and whether the subject word is shown. The
 * display lines are computed on every read rather than stored. Each setter therefore raises change
 * notices for the derived properties that read its field: KeptName refreshes LikenessDisplay and
 * ShowsDistinctTrigger, and ShowsSubjectWord refreshes SubjectSuffix. OffersOneSubjectWord is
 * fixed at creation and seeds ShowsSubjectWord, which code in the same assembly may change later.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Likeness;

namespace DradeDor.Sections.Scenes;

/// <summary>One likeness the owner has made: a run worth picking again.</summary>
public sealed class TrainedRunOption : ObservableObject
{
    // The wording the owner sees when a finished likeness never recorded a subject word: a plain
    // fact, not an apology.
    internal const string NoTriggerCopy = "No subject word recorded";

    // Placed between the likeness's name and its subject word.
    internal const string SubjectSeparator = " · ";

    /// <summary>
    /// The wrapped run is never null, because the constructor checks it, and every pass-through
    /// property reads it again on each get.
    /// </summary>
    private readonly TrainedRun _run;
    private readonly bool _offersOneSubjectWord;
    private bool _showsSubjectWord;
    /// <summary>
    /// Null while the owner has kept no name; the KeptName setter never stores a blank or untrimmed
    /// value here.
    /// </summary>
    private string? _keptName;

    public TrainedRunOption(TrainedRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        _run = run;
    }

    /// <summary>
    /// The line the owner sees for this likeness: the name they kept if they renamed it, else
    /// the name saved with the run.
    /// </summary>
    public string LikenessDisplay => !string.IsNullOrWhiteSpace(_keptName)
        ? _keptName
        : TrainedLikenessDisplay;

    /// <summary>
    /// The name saved with the run, or "Unnamed likeness" when it has none.
    /// </summary>
    public string TrainedLikenessDisplay => string.IsNullOrWhiteSpace(_run.LikenessName)
        ? "Unnamed likeness"
        : _run.LikenessName!;

    // The name the owner gave this likeness, trimmed; a blank name clears it.
    internal string? KeptName
    {
        get => _keptName;
        set
        {
            // Blank or whitespace input becomes null rather than an empty string, so
            // LikenessDisplay falls back to the run's saved name; for example "  Studio look  " is
            // stored as "Studio look".
            var trimmed = string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
            // SetProperty returns false when the trimmed value equals the stored one, so setting
            // the same name again raises no notices at all.
            if (SetProperty(ref _keptName, trimmed))
            {
                // LikenessDisplay and ShowsDistinctTrigger are computed from _keptName, so without
                // these notices bound views would keep the old name and the old choice of showing
                // the word.
                OnPropertyChanged(nameof(LikenessDisplay));
                OnPropertyChanged(nameof(ShowsDistinctTrigger));
            }
        }
    }

    /// <summary>
    /// The likeness's key, carried straight off the run.
    /// </summary>
    public string LikenessKey => _run.LikenessKey;

    /// <summary>The run's identity: the picker's stable key.</summary>
    public string LikenessId => _run.LikenessId;

    /// <summary>What the owner types to use THIS likeness in a prompt: its word.</summary>
    public string Trigger => _run.Trigger;

    /// <summary>
    /// Copy for the name line: the trained word, or <see cref="NoTriggerCopy"/> when a finished
    /// likeness never recorded one.
    /// </summary>
    public string TriggerDisplay => string.IsNullOrWhiteSpace(Trigger) ? NoTriggerCopy : Trigger;

    /// <summary>Whether to show the word under the name - HIDE when they agree.</summary>
    public bool ShowsDistinctTrigger => !string.Equals(LikenessDisplay, TriggerDisplay, StringComparison.Ordinal);

    /// <summary>What the likeness depicts - the sentence beside the word.</summary>
    public string Descriptor => _run.Descriptor;

    /// <summary>The subject word: the run's descriptor, trimmed, or "person" when it is blank.</summary>
    public string SubjectWord => SubjectWordOf(_run.Descriptor);

    /// <summary>Whether the owner was offered this likeness's subject word; also where <see cref="ShowsSubjectWord"/> starts.</summary>
    public bool OffersOneSubjectWord
    {
        get => _offersOneSubjectWord;
        init
        {
            // Setting both fields makes a new option start with the subject word shown exactly
            // when it was offered; no change notice is raised, since init only runs while the
            // object is being built.
            _offersOneSubjectWord = value;
            _showsSubjectWord = value;
        }
    }

    /// <summary>Whether the subject word is shown after the likeness's name now.</summary>
    public bool ShowsSubjectWord
    {
        get => _showsSubjectWord;
        internal set
        {
            // Only a real change notifies, and SubjectSuffix is announced too because it is
            // derived from this flag; for example, with a descriptor of " woman ", turning it on
            // changes the suffix from empty to " · woman".
            if (SetProperty(ref _showsSubjectWord, value))
            {
                OnPropertyChanged(nameof(SubjectSuffix));
            }
        }
    }

    /// <summary>
    /// The subject word, appended to the likeness's name ONLY while it is shown - EMPTY otherwise.
    /// </summary>
    public string SubjectSuffix => ShowsSubjectWord ? $"{SubjectSeparator}{SubjectWord}" : string.Empty;

    /// <summary>
    /// Where the run's checkpoint sits on disk, carried straight off the run.
    /// </summary>
    public string? CheckpointPath => _run.CheckpointPath;

    /// <summary>The base model identity stamped on this likeness.</summary>
    public string BaseModelKey => _run.BaseModelKey;

    /// <summary>The recipe identity stamped on this likeness.</summary>
    public string ModelRecipeKey => _run.ModelRecipeKey;

    /// <summary>Whether the OWNER chose this likeness's trigger word.</summary>
    public bool OwnerPicked => _run.OwnerPicked;

    /// <summary>When the owner made it: the date and the hours and minutes on the local clock.</summary>
    public string MadeOn => FormatStamp(_run.MadeUtc);

    /// <summary>
    /// The WORDS of one timestamp, on this machine's clock and in the current culture.
    /// </summary>
    internal static string FormatStamp(DateTimeOffset utc)
        => utc.ToLocalTime().ToString("d MMM yyyy 'at' HH:mm", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// The subject WORD of one prompt descriptor: the descriptor, trimmed, or "person" when there is
    /// nothing to say.
    /// </summary>
    internal static string SubjectWordOf(string descriptor) => string.IsNullOrWhiteSpace(descriptor) ? "person" : descriptor.Trim();
}
