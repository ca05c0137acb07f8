/*
 * The wizard engine: an ordered list of steps walked one at a time. Arriving at a step skips it
 * when ShouldSkip says so (in either direction), initializes it once, then enters it. Forward asks
 * the step's Validate, then its Leave; Back and a jump back to an earlier node ask Leave alone. A
 * Hold keeps the step without a word, a Veto keeps it with the reason. Forward past the last step
 * completes the wizard. RefreshNavigation recomputes what the buttons show after a step's own
 * state changed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DradeDor.Navigation;

/// <summary>Owns navigation over a fixed list of <see cref="IWizardStep"/>s.</summary>
public sealed partial class WizardViewModel : ObservableObject
{
    private readonly HashSet<IWizardStep> _initialized = [];
    private readonly RelayCommand _next;
    private readonly RelayCommand _back;
    private readonly RelayCommand<WizardNode> _goTo;
    private int _currentIndex;
    private bool _isComplete;
    private string? _nextBlockedReason;
    private string? _backHeldReason;

    public WizardViewModel(IEnumerable<IWizardStep> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);
        Steps = [.. steps];
        if (Steps.Count == 0)
        {
            throw new ArgumentException("A wizard needs at least one step.", nameof(steps));
        }
        Nodes = [.. Steps.Select((step, index) => new WizardNode(step, index))];

        _next = new RelayCommand(GoNext, () => !_isComplete && _nextBlockedReason is null);
        _back = new RelayCommand(GoBack, () => CanGoBack);
        _goTo = new RelayCommand<WizardNode>(GoTo, CanGoTo);

        // The walk starts at the first step that does not skip itself; a wizard whose every step
        // skips is complete at once.
        var first = Arrivable(0, +1);
        if (first is { } index)
        {
            Arrive(index, WizardDirection.Forward);
        }
        else
        {
            _currentIndex = 0;
            _isComplete = true;
        }
    }

    public IReadOnlyList<IWizardStep> Steps { get; }

    /// <summary>One node per step, in walk order.</summary>
    public IReadOnlyList<WizardNode> Nodes { get; }

    public int CurrentIndex => _currentIndex;

    public IWizardStep CurrentStep => Steps[_currentIndex];

    /// <summary>True once Forward has left the last step.</summary>
    public bool IsComplete => _isComplete;

    /// <summary>Whether an earlier step (one that does not skip itself) stands behind this one.</summary>
    public bool CanGoBack => !_isComplete && EarlierStep() is not null;

    /// <summary>Why Forward would do nothing now; null when it may proceed.</summary>
    public string? NextBlockedReason => _nextBlockedReason;

    /// <summary>Why the step refused the last Back; null when Back may be tried.</summary>
    public string? BackHeldReason => _backHeldReason;

    public IRelayCommand NextCommand => _next;

    public IRelayCommand BackCommand => _back;

    /// <summary>Jump back to an earlier node.</summary>
    public IRelayCommand<WizardNode> GoToCommand => _goTo;

    /// <summary>Re-asks the current step whether Forward may proceed and refreshes the commands.</summary>
    public void RefreshNavigation()
    {
        SetNextBlocked(_isComplete ? null : CurrentStep.Validate() is { CanAdvance: false } blocked ? blocked.Reason ?? string.Empty : null);
        SetBackHeld(null);
        RaiseCommands();
    }

    /// <summary>
    /// Steps back from a completed walk: the last step is current again (entered as from ahead),
    /// so a finish whose next place is still shut leaves the flow where it was.
    /// </summary>
    public void ReturnFromTheEnd()
    {
        if (!_isComplete)
        {
            return;
        }
        _isComplete = false;
        OnPropertyChanged(nameof(IsComplete));
        Arrive(_currentIndex, WizardDirection.Back);
    }

    private void GoNext()
    {
        if (_isComplete)
        {
            return;
        }
        var step = CurrentStep;
        var validation = step.Validate();
        if (!validation.CanAdvance)
        {
            SetNextBlocked(validation.Reason ?? string.Empty);
            RaiseCommands();
            return;
        }
        var verdict = step.Leave(WizardDirection.Forward);
        if (!verdict.IsAllowed)
        {
            if (verdict.Outcome == LeaveOutcome.Veto)
            {
                SetNextBlocked(verdict.Reason ?? string.Empty);
            }
            RaiseCommands();
            return;
        }

        Nodes[_currentIndex].State = WizardNodeState.Done;
        if (Arrivable(_currentIndex + 1, +1) is { } next)
        {
            Arrive(next, WizardDirection.Forward);
        }
        else
        {
            _isComplete = true;
            SetNextBlocked(null);
            OnPropertyChanged(nameof(IsComplete));
            OnPropertyChanged(nameof(CanGoBack));
            RaiseCommands();
        }
    }

    private void GoBack()
    {
        if (EarlierStep() is { } earlier)
        {
            MoveBackTo(earlier);
        }
    }

    private bool CanGoTo(WizardNode? node) =>
        node is not null
        && !_isComplete
        && node.Index < _currentIndex
        && ReferenceEquals(Nodes[node.Index], node)
        && !node.Step.ShouldSkip();

    private void GoTo(WizardNode? node)
    {
        if (CanGoTo(node))
        {
            MoveBackTo(node!.Index);
        }
    }

    private void MoveBackTo(int index)
    {
        var verdict = CurrentStep.Leave(WizardDirection.Back);
        if (!verdict.IsAllowed)
        {
            if (verdict.Outcome == LeaveOutcome.Veto)
            {
                SetBackHeld(verdict.Reason ?? string.Empty);
            }
            RaiseCommands();
            return;
        }
        // The steps between the target and here become ahead again.
        for (var i = index + 1; i <= _currentIndex; i++)
        {
            Nodes[i].State = WizardNodeState.Upcoming;
        }
        Arrive(index, WizardDirection.Back);
    }

    private int? EarlierStep()
    {
        for (var i = _currentIndex - 1; i >= 0; i--)
        {
            if (!Nodes[i].IsSkipped)
            {
                return i;
            }
        }
        return null;
    }

    /// <summary>
    /// The first index from <paramref name="from"/> in <paramref name="step"/> direction whose
    /// step does not skip itself; the skipped ones on the way are marked.
    /// </summary>
    private int? Arrivable(int from, int step)
    {
        for (var i = from; i >= 0 && i < Steps.Count; i += step)
        {
            if (Steps[i].ShouldSkip())
            {
                Nodes[i].State = WizardNodeState.Skipped;
                continue;
            }
            return i;
        }
        return null;
    }

    private void Arrive(int index, WizardDirection direction)
    {
        _currentIndex = index;
        var step = Steps[index];
        if (_initialized.Add(step))
        {
            step.Initialize();
        }
        Nodes[index].State = WizardNodeState.Active;
        step.Enter(direction);
        OnPropertyChanged(nameof(CurrentIndex));
        OnPropertyChanged(nameof(CurrentStep));
        OnPropertyChanged(nameof(CanGoBack));
        RefreshNavigation();
    }

    private void SetNextBlocked(string? reason)
    {
        if (_nextBlockedReason != reason)
        {
            _nextBlockedReason = reason;
            OnPropertyChanged(nameof(NextBlockedReason));
        }
    }

    private void SetBackHeld(string? reason)
    {
        if (_backHeldReason != reason)
        {
            _backHeldReason = reason;
            OnPropertyChanged(nameof(BackHeldReason));
        }
    }

    private void RaiseCommands()
    {
        _next.NotifyCanExecuteChanged();
        _back.NotifyCanExecuteChanged();
        _goTo.NotifyCanExecuteChanged();
    }
}
