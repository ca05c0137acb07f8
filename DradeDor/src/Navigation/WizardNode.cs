/*
 * One step's place on the wizard's spine: its index, its title and its state (upcoming, active,
 * done or skipped). The engine sets State; marks and lists read the derived flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Navigation;

/// <summary>Where a step stands in the walk.</summary>
public enum WizardNodeState
{
    Upcoming,
    Active,
    Done,
    Skipped,
}

/// <summary>A step's position and state in a <see cref="WizardViewModel"/>.</summary>
public sealed class WizardNode : ObservableObject
{
    private WizardNodeState _state;

    public WizardNode(IWizardStep step, int index)
    {
        ArgumentNullException.ThrowIfNull(step);
        Step = step;
        Index = index;
    }

    public IWizardStep Step { get; }

    public int Index { get; }

    public string Title => Step.Title;

    public WizardNodeState State
    {
        get => _state;
        internal set
        {
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(IsUpcoming));
                OnPropertyChanged(nameof(IsActive));
                OnPropertyChanged(nameof(IsDone));
                OnPropertyChanged(nameof(IsSkipped));
            }
        }
    }

    public bool IsUpcoming => _state == WizardNodeState.Upcoming;

    public bool IsActive => _state == WizardNodeState.Active;

    public bool IsDone => _state == WizardNodeState.Done;

    public bool IsSkipped => _state == WizardNodeState.Skipped;
}
