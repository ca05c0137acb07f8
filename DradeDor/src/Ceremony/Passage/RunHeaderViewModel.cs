/*
 * Builds the run titlebar's command row, title commands, ordered next steps and one tip note from
 * the passage host's phase, its Passage and its Crown. Any property change on those three sources
 * runs Refresh, which recomputes everything; the setters use RunCommand.SameSet so a rebuilt but
 * equal list raises no change notification. During the ceremony the passage's own commands are
 * shown, during compare nothing is, and otherwise ReadCrown builds up to three commands. Dispose
 * unsubscribes, and stale events after it are ignored.
 */
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Onboarding;

namespace DradeDor.Ceremony.Passage;

/// <summary>
/// The run titlebar. While the ceremony runs
/// it shows the passage's own commands. Otherwise it is capped at three, one
/// authored order: "Train again" from the Crown surface, "Make a scene" in the
/// first-light state, then the version pick. Which one is primary — and what
/// its tip whispers about the ones that wait — is row data: compare while it
/// carries the accent, otherwise "Make a scene". While comparing, no commands
/// are shown. The glyph is owned by <see cref="RunCommand"/>.
/// </summary>
public sealed class RunHeaderViewModel : ObservableObject, IDisposable
{
    public const string MakeASceneLabel = "Make a scene";

    private readonly CeremonyPassageHostViewModel _host;
    private readonly RelayCommand _goOn;
    private string? _nextStepNote;
    private bool _disposed;
    /// <summary>
    /// All three lists start empty, so an empty first result raises no notification.
    /// </summary>
    private IReadOnlyList<RunCommand> _commands = Array.Empty<RunCommand>();
    private IReadOnlyList<RunCommand> _titleCommands = Array.Empty<RunCommand>();
    private IReadOnlyList<RunCommand> _nextSteps = Array.Empty<RunCommand>();

    /// <param name="host">The passage host (carries the Crown's commands).</param>
    /// <param name="goOn">Continue into the surfaces ("Make a scene" while set).</param>
    public RunHeaderViewModel(CeremonyPassageHostViewModel host, Action goOn)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(goOn);
        _host = host;
        // CanExecute reads the phase at query time; Refresh calls NotifyCanExecuteChanged on every
        // change so bound buttons re-query it.
        _goOn = new RelayCommand(goOn, () => _host.Phase == PassagePhase.FirstLight);

        _host.PropertyChanged += OnChanged;
        _host.Passage.PropertyChanged += OnChanged;
        _host.Crown.PropertyChanged += OnChanged;
        // The first Refresh fills the lists before any source event has fired.
        Refresh();
    }

    /// <summary>The titlebar's command row — in the authored order (≤ 3).</summary>
    /// <remarks>
    /// Ordering and Tip are linked: the pass that decides the primary also
    /// decides what the primary's tip whispers about the rest.
    /// </remarks>
    public IReadOnlyList<RunCommand> Commands
    {
        get => _commands;
        private set
        {
            // Refresh builds new RunCommand instances on every source change, so this guard is
            // what keeps unrelated property changes from republishing the row.
            if (RunCommand.SameSet(_commands, value))
                return;

            _commands = value;
            OnPropertyChanged();
        }
    }

    /// <summary>The commands shown in the title itself: the passage's own while the ceremony runs, none otherwise.</summary>
    public IReadOnlyList<RunCommand> TitleCommands
    {
        get => _titleCommands;
        private set
        {
            if (RunCommand.SameSet(_titleCommands, value))
                return;

            _titleCommands = value;
            OnPropertyChanged();
        }
    }

    /// <summary>The same commands as next steps: the primary first, then the others, quiet ones last.</summary>
    public IReadOnlyList<RunCommand> NextSteps
    {
        get => _nextSteps;
        private set
        {
            if (RunCommand.SameSet(_nextSteps, value))
                return;

            _nextSteps = value;
            OnPropertyChanged();
            // ShowsNextSteps is derived from NextSteps, so it is raised alongside it.
            OnPropertyChanged(nameof(ShowsNextSteps));
        }
    }

    /// <summary>True while any next step exists — drives the tip sheet popup in XAML.</summary>
    public bool ShowsNextSteps => NextSteps.Count > 0;

    /// <summary>
    /// One honest whisper about the primary next step — not a fourth command row.
    /// </summary>
    public string? NextStepNote
    {
        get => _nextStepNote;
        private set => SetProperty(ref _nextStepNote, value);
    }

    /// <summary>Continue into the surfaces (passage finished).</summary>
    public ICommand GoOnCommand => _goOn;

    /// <inheritdoc />
    public void Dispose()
    {
        // Dispose is idempotent; a second call finds the flag set and does nothing.
        if (_disposed)
            return;

        _disposed = true;
        _host.PropertyChanged -= OnChanged;
        _host.Passage.PropertyChanged -= OnChanged;
        _host.Crown.PropertyChanged -= OnChanged;
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Stale passage or crown events must not republish commands from a
        // disposed viewmodel.
        if (_disposed)
            return;

        Refresh();
    }

    private void Refresh()
    {
        _goOn.NotifyCanExecuteChanged();
        var phase = _host.Phase;
        // During the ceremony the title and the row both show the passage's commands, and no next
        // steps or note exist.
        if (phase == PassagePhase.Passage)
        {
            Commands = _host.Passage.RunCommands;
            // Assigned from the Commands getter, so when the passage list equals the previous one
            // the title receives the list already held.
            TitleCommands = Commands;
            NextSteps = Array.Empty<RunCommand>();
            NextStepNote = null;
            return;
        }

        TitleCommands = Array.Empty<RunCommand>();
        var crown = _host.Crown;
        // Either signal alone hides every command, so the Crown's own comparing flag wins even
        // outside the Compare phase.
        if (phase == PassagePhase.Compare || crown.IsComparing)
        {
            Commands = Array.Empty<RunCommand>();
            NextSteps = Array.Empty<RunCommand>();
            NextStepNote = null;
            return;
        }

        var commands = ReadCrown(crown, phase);
        Commands = commands;
        // Example: TrainAgain (quiet), MakeAScene (primary), ChooseTheVersion becomes MakeAScene,
        // ChooseTheVersion, TrainAgain.
        NextSteps =
        [
            .. commands.Where(c => c.IsPrimary),
            .. commands.Where(c => !c.IsPrimary && !c.IsQuiet),
            .. commands.Where(c => !c.IsPrimary && c.IsQuiet),
        ];

        var primary = commands.FirstOrDefault(c => c.IsPrimary);
        // The note is written only while no version-in-use line exists and some command is
        // primary; with no primary, for example while the first-scene download is shown, it is
        // cleared.
        if (crown.VersionInUseLine is null && primary is not null)
        {
            // The compare button is recognised by its command reference and gets a shorter fixed
            // line; any other primary lends the first line of its tip, or null when it has no
            // lines.
            if (ReferenceEquals(primary.Command, crown.OpenCompareCommand))
                NextStepNote = "Ten pairs of pictures, blind. Calletec keeps the version you choose more often.";
            else
                NextStepNote = primary.Tip?.Lines is { Count: > 0 } lines ? lines[0] : null;
        }
        else
        {
            NextStepNote = null;
        }
    }

    private List<RunCommand> ReadCrown(CrownSurfaceViewModel crown, PassagePhase phase)
    {
        var commands = new List<RunCommand>(3);
        // While the first-scene download is shown, neither Make a scene nor compare is primary.
        var downloadFirst = crown.ShowsFirstSceneDownload;

        if (crown.CanTrainAgain)
        {
            // Train again is never primary and is marked quiet, so next steps list it last.
            commands.Add(new RunCommand(
                RunCommandKind.TrainAgain,
                "Train again",
                crown.TrainAgainCommand,
                false,
                new SetupTip("Train again",
                    ["It uses your photographs and settings as they are now. The likeness this run made is kept: you can still choose it in Scenes."],
                    null))
            {
                IsQuiet = true,
            });
        }

        var compareAvailable = crown.CompareAvailable;
        var compareIsPrimary = compareAvailable && crown.CompareUsesAccent && !downloadFirst;

        // Make a scene appears only in FirstLight and is primary when compare is not and no
        // download comes first; its tip's quiet line is the Crown's version-in-use line.
        if (phase == PassagePhase.FirstLight)
        {
            commands.Add(new RunCommand(
                RunCommandKind.MakeAScene,
                MakeASceneLabel,
                _goOn,
                !compareIsPrimary && !downloadFirst,
                new SetupTip(MakeASceneLabel,
                    ["Opens Scenes with this likeness."],
                    crown.VersionInUseLine)));
        }

        if (compareAvailable)
        {
            var lines = new List<string>(2)
            {
                "Ten pairs of pictures, one from each of the two latest versions, blind. Calletec keeps the one you choose more often.",
            };
            // The opt-in wait copy is appended as a second tip line only when the Crown supplies
            // one.
            var waitCopy = crown.CompareOptInWaitCopy;
            if (waitCopy is not null)
                lines.Add(waitCopy);

            commands.Add(new RunCommand(
                RunCommandKind.ChooseTheVersion,
                "Choose the version",
                crown.OpenCompareCommand,
                compareIsPrimary,
                new SetupTip("Choose the version", lines, null)));
        }

        // At most three commands, always in the order Train again, Make a scene, Choose the
        // version.
        return commands;
    }
}
