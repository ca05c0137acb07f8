/*
 * Drives the delete panel for one library entry: the view binds to its flags and commands, the
 * user agrees to the prompt, and RetireAsync checks whether deletion may run, calls the retirement
 * service, and turns its outcome or exception into panel state. Every state change after the
 * service call is posted through the UI dispatcher. The entry leaves the library only inside those
 * posted callbacks, either on success or when copies were kept. ShowsConfirm, ShowsClose and
 * ShowNameplate are computed from private booleans, so each setter raises notifications for the
 * derived properties and refreshes the commands' can-execute state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Likeness;
using DradeDor.Motion;
using DradeDor.Navigation;
using DradeDor.Sections.Library;

namespace DradeDor.Sections.Retirement;

/// <summary>State graph for the retirement panel.</summary>
public sealed class RetirementViewModel : ObservableObject
{
    private readonly LibraryEntry _entry;
    private readonly IRetirementService _retirement;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILikenessLibrary _library;
    private readonly IMotionSettings _motion;
    private readonly IRunState? _runState;
    private readonly IWorkInProgress? _work;
    private readonly AsyncRelayCommand _retireCommand;
    private readonly RelayCommand _cancelCommand;
    private readonly RelayCommand _extinguishCommand;

    private bool _isRetiring;
    private bool _isComplete;
    private bool _isAgreed;
    /// <summary>
    /// Has no notifying setter and is written only in the copies-kept handler, which raises the
    /// ShowsConfirm and ShowsClose notifications itself.
    /// </summary>
    private bool _copiesKept;
    private bool _verified;
    private bool _ceremonyEarned;
    private bool _extinguished;
    private string? _error;

    internal const string RetireDuringRunCopy = "Training is running. This likeness can be deleted once it finishes.";
    internal const string RetireDuringRenderCopy = "A scene is being made. This likeness can be deleted once the scene is done or stopped.";
    internal const string FilesNotRemovedCopy = "Some files could not be removed. Close anything using this likeness and try again.";

    public RetirementViewModel(
        LibraryEntry entry,
        IRetirementService retirement,
        IUiDispatcher dispatcher,
        ILikenessLibrary library,
        IMotionSettings motion,
        IRunState? runInFlight = null,
        IWorkInProgress? work = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(retirement);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(motion);

        _entry = entry;
        _retirement = retirement;
        _dispatcher = dispatcher;
        _library = library;
        _motion = motion;
        _runState = runInFlight;
        _work = work;
        // Retire may run while nothing is in flight and the panel is not complete, which makes it
        // one-shot after success. Cancel is blocked only while work runs. Extinguish becomes
        // possible only after completion.
        _retireCommand = new AsyncRelayCommand(RetireAsync, () => !_isRetiring && !_isComplete);
        _cancelCommand = new RelayCommand(Close, () => !_isRetiring);
        _extinguishCommand = new RelayCommand(Extinguish, () => _isComplete);
    }

    /// <summary>Raised when the panel closes.</summary>
    public event EventHandler? Closed;

    /// <summary>Likeness name.</summary>
    public string Name => _entry.Name;

    /// <summary>The confirm prompt featuring the likeness name.</summary>
    public string ConfirmPrompt
    {
        get
        {
            var prompt = $"Deleting {_entry.Name} removes its dataset, caches, and checkpoints from this machine.";
            // A single-likeness delete removes everything that likeness
            // wrote, including the checkpoints filed under another label. Say so before the user
            // commits, in the user's own likeness-centric terms, never mechanism.
            var otherNames = AlsoTrainedAs();
            // The other-names sentence wins when any names exist; otherwise the folder check
            // decides, so at most one extra sentence is added before "This cannot be undone."
            if (otherNames is { Count: > 0 })
            {
                // For recorded names ["Ava", "Bo"] this ends "the ones trained as Ava and Bo among
                // them." With three names Listed gives "Ava, Bo, and Cy".
                return $"{prompt} That includes every checkpoint in its folder, the ones trained as {Listed(otherNames)} among them. This cannot be undone.";
            }

            // This likeness's files share a folder with other checkpoints, and that whole
            // folder goes. Say so before the user commits, in their own words, never mechanism.
            return GoesWhole()
                ? $"{prompt} That includes every checkpoint in its folder. This cannot be undone."
                : $"{prompt} This cannot be undone.";
        }
    }

    /// <summary>Reduced-motion branch.</summary>
    public bool ReducedMotion => _motion.ReducedMotion;

    /// <summary>Whether deletion is in flight.</summary>
    public bool IsRetiring
    {
        get => _isRetiring;
        private set
        {
            // SetProperty returns false when the value is unchanged, so the command refreshes and
            // derived notifications fire only on a real transition.
            if (SetProperty(ref _isRetiring, value))
            {
                _retireCommand.NotifyCanExecuteChanged();
                _cancelCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(ShowsClose));
            }
        }
    }

    /// <summary>The user acknowledged the confirm prompt and is in the retirement act.</summary>
    public bool IsAgreed
    {
        get => _isAgreed;
        private set
        {
            // Both derived flags read _isAgreed, so both must be re-announced here for the view to
            // swap the prompt for the close affordance.
            if (SetProperty(ref _isAgreed, value))
            {
                OnPropertyChanged(nameof(ShowsConfirm));
                OnPropertyChanged(nameof(ShowsClose));
            }
        }
    }

    /// <summary>Shown once, before any work: the confirm prompt featuring the name.</summary>
    public bool ShowsConfirm => !_isAgreed && !_copiesKept && !_isComplete;

    /// <summary>The panel's own close affordance once the prompt was answered and no work is running.</summary>
    public bool ShowsClose => (_isAgreed || _copiesKept) && !_isRetiring && !_isComplete;

    /// <summary>Dataset removed and ledger retired.</summary>
    public bool IsComplete
    {
        get => _isComplete;
        private set
        {
            // Completion affects both command guards and three visibility flags; missing any of
            // these leaves a stale button or view.
            if (SetProperty(ref _isComplete, value))
            {
                _retireCommand.NotifyCanExecuteChanged();
                _extinguishCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(ShowNameplate));
                OnPropertyChanged(nameof(ShowsConfirm));
                OnPropertyChanged(nameof(ShowsClose));
            }
        }
    }

    /// <summary>Affirmative verification outcome carried by the worker terminal event.</summary>
    public bool Verified
    {
        get => _verified;
        private set => SetProperty(ref _verified, value);
    }

    /// <summary>One-time marking ceremony earned this retirement.</summary>
    public bool CeremonyEarned
    {
        get => _ceremonyEarned;
        private set
        {
            if (SetProperty(ref _ceremonyEarned, value))
            {
                OnPropertyChanged(nameof(ShowNameplate));
            }
        }
    }

    /// <summary>Marking-nameplate view; hidden once the nameplate is extinguished.</summary>
    public bool ShowNameplate => _isComplete && _ceremonyEarned && !_extinguished;

    /// <summary>True once the nameplate is extinguished.</summary>
    public bool Extinguished
    {
        get => _extinguished;
        private set
        {
            if (SetProperty(ref _extinguished, value))
            {
                OnPropertyChanged(nameof(ShowNameplate));
            }
        }
    }

    /// <summary>Terminal worker error message.</summary>
    public string? Error
    {
        get => _error;
        private set
        {
            if (SetProperty(ref _error, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    /// <summary>Whether an error is shown.</summary>
    public bool HasError => _error is not null;

    /// <summary>
    /// Whether a Retire action would proceed right now. Retirement is withheld while a training
    /// run is held or was left going, and while a scene is being made.
    /// </summary>
    public Availability RetireAvailability
    {
        get
        {
            // The run slot is single: while it is held or was left going,
            // retirement waits.
            var presence = _runState?.Presence;
            // With no run state supplied, presence is null and neither pattern matches, so only
            // the render check applies.
            if (presence is RunPresence.Held or RunPresence.LeftGoing)
            {
                // Held reuses the shared RetireDuringRunCopy; LeftGoing gets its own text pointing
                // the user to Training.
                return Availability.Withheld(presence is RunPresence.Held
                    ? RetireDuringRunCopy
                    : "A training run was left going. Open Training to see where it stands, then come back.");
            }

            return IsRendering ? Availability.Withheld(RetireDuringRenderCopy) : Availability.Available;
        }
    }

    /// <summary>
    /// A null _work makes the left side null, and null == true is false, so no work source means no
    /// render block.
    /// </summary>
    private bool IsRendering => _work?.Working.Any(item => item.Kind == WorkKind.Render) == true;

    /// <summary>Retire button command.</summary>
    public IAsyncRelayCommand RetireCommand => _retireCommand;

    /// <summary>Cancel command; closes the panel.</summary>
    public IRelayCommand CancelCommand => _cancelCommand;

    /// <summary>Extinguish command; available only after completion.</summary>
    public IRelayCommand ExtinguishCommand => _extinguishCommand;

    /// <summary>The user agreed to the confirm prompt; starts the retirement.</summary>
    public void BeginAgreed()
    {
        // Set before starting the work so the confirm view hides at once; ShowsClose stays false
        // until IsRetiring returns to false.
        IsAgreed = true;
        _retireCommand.Execute(null);
    }

    /// <summary>The marking nameplate is extinguished and the panel closes.</summary>
    public void Extinguish()
    {
        // Guard for direct calls, mirroring the command's can-execute rule: before completion this
        // does nothing and the panel stays open.
        if (!_isComplete)
        {
            return;
        }

        Extinguished = true;
        Close();
    }

    private async Task RetireAsync()
    {
        // Clears any earlier message so a retry starts without the previous error showing.
        Error = null;
        var availability = RetireAvailability;
        // Stops only when the availability is withheld and carries a reason; the reason is posted
        // to the dispatcher rather than set inline.
        if (availability is { IsAvailable: false } refused && refused.Reason is { } reason)
        {
            var refusal = reason;
            _dispatcher.Post(() => Error = refusal);
            return;
        }

        // Set before the await so Retire and Cancel disable for the whole service call.
        IsRetiring = true;
        try
        {
            RetirementOutcome outcome;
            try
            {
                var request = new RetirementRequest(_entry.Id, _entry.Name, _entry.Lifecycle, _entry.ArtifactPaths);
                // ConfigureAwait(true) resumes on the captured context, so the finally block runs
                // back on the context the command started on.
                outcome = await _retirement.RetireAsync(request).ConfigureAwait(true);
            }
            catch (RetirementVerificationException)
            {
                // The entry stays in the library and IsComplete stays false, so Retire remains
                // available for another attempt.
                _dispatcher.Post(() => Error = FilesNotRemovedCopy);
                return;
            }
            catch (RetirementCopiesKeptException ex)
            {
                // Copies were kept: the likeness still leaves the library,
                // and the panel says why. The registry still goes through ILikenessLibrary.Remove.
                _dispatcher.Post(() =>
                {
                    // Removal, the flag and the notifications are posted as one callback, so the
                    // view sees the entry gone and the close affordance together with the error
                    // text.
                    _library.Remove(_entry.Id);
                    _copiesKept = true;
                    OnPropertyChanged(nameof(ShowsConfirm));
                    OnPropertyChanged(nameof(ShowsClose));
                    Error = ex.Message;
                });
                return;
            }
            catch (InvalidOperationException ex)
            {
                // Catch clauses are tried in order, so the two retirement exceptions above are
                // handled first even if they derive from this type; this message is shown as-is.
                _dispatcher.Post(() => Error = ex.Message);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The filter lets IO and access failures share the files-not-removed text; any
                // other exception type is not caught here and propagates out of the command.
                _dispatcher.Post(() => Error = FilesNotRemovedCopy);
                return;
            }

            // Confirm Retire, delete, verify, retire ledger, then the
            // marking ceremony when one was earned.
            _dispatcher.Post(() =>
            {
                // Both outcome flags are set before IsComplete, so ShowNameplate already has the
                // ceremony value when completion is announced.
                Verified = outcome.Verified;
                CeremonyEarned = outcome.CeremonyEarned;
                // The action's single completion is the one place the likeness leaves the library.
                _library.Remove(_entry.Id);
                IsComplete = true;
                // Without an earned ceremony the panel closes right away. With one it stays open
                // showing the nameplate until Extinguish closes it.
                if (!outcome.CeremonyEarned)
                {
                    Close();
                }
            });
        }
        finally
        {
            // Runs on every exit, including the early returns after a caught failure, so Cancel
            // becomes usable again and ShowsClose can appear.
            IsRetiring = false;
        }
    }

    /// <summary>
    /// Only raises the event; whoever created the panel decides what closing means.
    /// </summary>
    private void Close() => Closed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Whether deleting this likeness takes a whole folder: true when any artifact
    /// folder is a shared legacy folder or carries this likeness's id suffix.
    /// </summary>
    private bool GoesWhole() =>
        _entry.ArtifactPaths.Any(path =>
            !string.IsNullOrWhiteSpace(path)
            && (LikenessKeys.IsSharedLegacyFolder(path) || (Path.GetFileName(path.TrimEnd('/', '\\')) is { } leaf
                && leaf.EndsWith("-" + _entry.Id, StringComparison.OrdinalIgnoreCase))));

    /// <summary>
    /// Every other name this likeness was trained as, as recorded by the library.
    /// Empty when there is none, which is the ordinary case.
    /// </summary>
    private List<string> AlsoTrainedAs() =>
        (_library as ILikenessRecordedNames)
            ?.RecordedNamesOf(_entry.Id)
            .Where(name => !string.Equals(name, _entry.Name, StringComparison.Ordinal))
            .ToList()
        ?? [];

    /// <summary>Joins names for a reader: "A", "A and B", "A, B, and C".</summary>
    private static string Listed(List<string> names) => names.Count switch
    {
        1 => names[0],
        2 => $"{names[0]} and {names[1]}",
        _ => $"{string.Join(", ", names.Take(names.Count - 1))}, and {names[^1]}",
    };
}
