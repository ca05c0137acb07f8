/*
 * Wraps one likeness and its trained runs for display, keeping a private copy of the run list in
 * which the first run is treated as the newest. The first run gives the name and the recommended
 * caption. Run holds the run that renders. Each time Run changes, RebuildRunOptions marks the
 * matching ScenesRunOption as chosen. Rename state comes from IsRenaming, NameDraft, RenameFailed
 * and the TakenBy lookup, and each of these raises change notices for every property derived from
 * it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Sections.Scenes;
public sealed partial class ScenesLikeness : ObservableObject
{
    /// <summary>
    /// Owned copy, never empty; Adopt replaces its contents in place.
    /// </summary>
    private readonly List<TrainedRunOption> _runs;

    public IReadOnlyList<ScenesRunOption> RunOptions { get; private set; } = Array.Empty<ScenesRunOption>();

    internal ScenesLikeness(string key, IReadOnlyList<TrainedRunOption> runs)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(runs);
        if (runs.Count is 0) throw new ArgumentException("A likeness needs at least one run.", nameof(runs));

        Key  = key;
        _runs = runs.ToList();
        // Set through the field so OnRunChanged does not fire before the list is ready; the
        // options are built explicitly on the next line.
        _run = _runs[0];
        RebuildRunOptions(_run);
    }

    public string Key { get; }

    public string Name => _runs[0].LikenessDisplay;
    /// <summary>
    /// The first run with a non-blank id wins, so the likeness still has an id when the newest run
    /// lacks one.
    /// </summary>
    public string? LikenessId => _runs.Select(run => run.LikenessId).FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));
    public IReadOnlyList<TrainedRunOption> Runs => _runs;
    /// <summary>
    /// Drops a leading " · " separator, so a suffix of " · person" yields "person".
    /// </summary>
    public string SubjectWord => SubjectSuffix.StartsWith(" · ", StringComparison.Ordinal) ? SubjectSuffix[" · ".Length..] : SubjectSuffix;

    [ObservableProperty] private bool _isSelected;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFace))]
    private string? _facePath;

    public bool HasFace => !string.IsNullOrWhiteSpace(FacePath);

    public bool HasMenu => CanRename || CanRetire;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMenu))] private bool _canRetire;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMenu))] private bool _canRename;

    /// <summary>
    /// Returns the holder of a name, or null when the name is free; NameTakenRefusal asks it only
    /// while renaming.
    /// </summary>
    internal Func<string, string?>? TakenBy { get; set; }

    /// The spoken version of the rule, or null while the name is usable or not being changed.
    public string? NameTakenRefusal => IsRenaming && TakenBy?.Invoke(NameDraft) is { } taken ? Likeness.LikenessNames.TakenLine(taken) : null;

    /// <summary>
    /// Called when the set of taken names changes outside this object, because TakenBy's answers
    /// can change without any property here changing.
    /// </summary>
    internal void RecheckName()
    {
        OnPropertyChanged(nameof(NameTakenRefusal));
        OnPropertyChanged(nameof(IsNameTaken));
        OnPropertyChanged(nameof(ShowsRenameHelp));
        OnPropertyChanged(nameof(CanKeepName));
        OnPropertyChanged(nameof(ShowsNameError));
    }

    public bool ShowsNameError => RenameFailed || IsNameTaken;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameTakenRefusal)), NotifyPropertyChangedFor(nameof(IsNameTaken)),
     NotifyPropertyChangedFor(nameof(ShowsRenameHelp)), NotifyPropertyChangedFor(nameof(CanKeepName)),
     NotifyPropertyChangedFor(nameof(ShowsNameError))]
    private bool _isRenaming;

    public bool IsNameTaken => NameTakenRefusal is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(RenameTip)), NotifyPropertyChangedFor(nameof(ShowsNameError))]
    private bool _renameFailed;

    public bool ShowsRenameHelp => !IsNameTaken;
    /// <summary>
    /// Blank or whitespace drafts can never be kept, even when no one else holds them.
    /// </summary>
    public bool CanKeepName => !string.IsNullOrWhiteSpace(NameDraft) && !IsNameTaken;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SubjectWord))]
    private string _subjectSuffix = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanKeepName)), NotifyPropertyChangedFor(nameof(NameTakenRefusal)),
     NotifyPropertyChangedFor(nameof(IsNameTaken)), NotifyPropertyChangedFor(nameof(ShowsRenameHelp)),
     NotifyPropertyChangedFor(nameof(ShowsNameError))]
    private string _nameDraft = string.Empty;

    public string RenameTip => RenameFailed
        ? "Calletec could not read or write its file of likeness names, so the likeness keeps the name it had."
        : "The name is how you will recognise this likeness. Its photographs, its trained versions and "
        + "the word it was taught stay as they are.";

    public string RenameSpokenName => "Name for " + Name;

    public string MadeOn => Run.MadeOn;

    /// The day without the hour.
    public string MadeOnDay => DayOf(Run.MadeOn);

    public string Trigger => Run.TriggerDisplay;

    public string VersionTag => Run.OwnerPicked ? YourChoiceTag : RecommendedTag;

    public const string RecommendedTag = "Recommended";
    public const string YourChoiceTag = "Your choice";

    public bool TaughtAsPerson => string.Equals(Run.SubjectWord, "person", StringComparison.OrdinalIgnoreCase);

    public bool HasRunChoice => _runs.Count > 1;

    /// <summary>
    /// Compares names without regard to case, against every run and not only the current one.
    /// </summary>
    internal bool WasTrainedAs(string name) => _runs.Any(run => string.Equals(run.TrainedLikenessDisplay, name, StringComparison.OrdinalIgnoreCase));

    internal void RaiseName()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(RenameSpokenName));
    }

    /// <summary>
    /// Always resets the rendered run to the new first run, so an earlier run the user had picked
    /// is dropped.
    /// </summary>
    internal void Adopt(IReadOnlyList<TrainedRunOption> runs)
    {
        ArgumentNullException.ThrowIfNull(runs);
        if (runs.Count is 0) throw new ArgumentException("A likeness needs at least one run.", nameof(runs));
        _runs.Clear();
        _runs.AddRange(runs);
        // When the current run is already the first object, assigning Run would not rebuild the
        // options, so they are rebuilt here directly.
        if (ReferenceEquals(Run, _runs[0])) RebuildRunOptions(Run);
        else Run = _runs[0];
        RaiseName();
        OnPropertyChanged(nameof(LikenessId));
        OnPropertyChanged(nameof(Runs));
    }

    internal void RenderWith(TrainedRunOption run)
    {
        // A run that is not in this likeness's list is ignored, so Run always stays one of its own
        // runs.
        if (!_runs.Contains(run)) return;
        Run = run;
    }

    private void RebuildRunOptions(TrainedRunOption current)
    {
        // Option objects are replaced only when the run sequence differs, so a change of choice
        // alone keeps the same instances bound.
        if (RunOptions.Count != _runs.Count || !RunOptions.Select(option => option.Run).SequenceEqual(_runs))
        {
            var options = new List<ScenesRunOption>();
            options.AddRange(_runs.Select((run, at) => new ScenesRunOption(this, run, When(run), at is 0)));
            RunOptions = new BindingSafeList<ScenesRunOption>(options);
            OnPropertyChanged(nameof(RunOptions));
            OnPropertyChanged(nameof(HasRunChoice));
        }

        // Matched by reference, so exactly one option is chosen only when current is one of the
        // listed objects.
        foreach (var option in RunOptions) option.IsChosen = ReferenceEquals(option.Run, current);
    }

    /// <summary>
    /// Shows the day alone unless another run has the same day, in which case the full text with
    /// the hour tells the two apart.
    /// </summary>
    private string When(TrainedRunOption run)
    {
        var day = DayOf(run.MadeOn);
        return _runs.Any(other => !ReferenceEquals(other, run) && DayOf(other.MadeOn) == day)
            ? run.MadeOn
            : day;
    }

    /// <summary>
    /// Takes the text before the first " at ", or the whole string when there is none.
    /// </summary>
    private static string DayOf(string madeOn)
    {
        int at = madeOn.IndexOf(" at ", StringComparison.Ordinal);
        return at >= 0 ? madeOn[..at] : madeOn;
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(MadeOn)), NotifyPropertyChangedFor(nameof(MadeOnDay)),
     NotifyPropertyChangedFor(nameof(VersionTag)), NotifyPropertyChangedFor(nameof(Trigger)),
     NotifyPropertyChangedFor(nameof(TaughtAsPerson))]
    private TrainedRunOption _run;

    partial void OnRunChanged(TrainedRunOption value) => RebuildRunOptions(value);
}

public sealed partial class ScenesRunOption : ObservableObject
{
    public const string RecommendedCaption = "Recommended. The most recent run.";
    public const string EarlierCaption = "An earlier run.";

    /// <summary>
    /// Built only by RebuildRunOptions, where newest is true for index 0 alone.
    /// </summary>
    internal ScenesRunOption(ScenesLikeness likeness, TrainedRunOption run, string when, bool newest)
    {
        Likeness = likeness;
        Run = run;
        When = when;
        Caption = newest ? RecommendedCaption : EarlierCaption;
    }

    public ScenesLikeness Likeness { get; }
    public TrainedRunOption Run { get; }
    public string When { get; }
    public string Caption { get; }
    public string SpokenName => $"{When}. {Caption}";

    /// <summary>
    /// Set by the owning likeness on each rebuild, not by this option.
    /// </summary>
    [ObservableProperty] private bool _isChosen;
}
