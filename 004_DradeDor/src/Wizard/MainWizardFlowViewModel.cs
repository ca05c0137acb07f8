/*
 * The work wizard's flow: the main wizard steps that hold the slots the flow is built for, walked
 * in slot order on one wizard, inside the shared wizard frame hosted by the work shell's tab. A
 * step's navigation signal refreshes Back/Next. Completed fires once, when the walk is done, and
 * Dispose undoes the subscriptions.
 */
using System.ComponentModel;
using DradeDor.Navigation;

namespace DradeDor.Wizard;

/// <summary>A walk over some slots of the work wizard.</summary>
public sealed class MainWizardFlowViewModel : IDisposable
{
    private readonly List<IWizardNavigationSignal> _navigationSignals = [];
    private bool _completedRaised;
    private bool _disposed;

    public MainWizardFlowViewModel(
        IEnumerable<IMainWizardStep> steps,
        JobActivityViewModel activity,
        StatusAreaViewModel status,
        IReadOnlyCollection<WizardSlot> slots)
    {
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(activity);
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(slots);

        Steps = [.. steps.Where(step => slots.Contains(step.Slot)).OrderBy(step => step.Slot)];
        if (Steps.Count == 0)
        {
            throw new ArgumentException("The work wizard has no step for the slots asked for.", nameof(slots));
        }

        Wizard = new WizardViewModel(Steps);
        Wizard.PropertyChanged += OnWizardPropertyChanged;
        foreach (var step in Steps)
        {
            if (step is IWizardNavigationSignal navigation)
            {
                navigation.NavigationChanged += OnStepNavigationChanged;
                _navigationSignals.Add(navigation);
            }
        }
        Shell = new WizardShellViewModel(Wizard, activity, status, hosted: true);
        if (Wizard.IsComplete)
        {
            RaiseCompleted();
        }
    }

    /// <summary>The steps walked, in slot order.</summary>
    public IReadOnlyList<IMainWizardStep> Steps { get; }

    public WizardViewModel Wizard { get; }

    /// <summary>The frame the work shell's tab shows.</summary>
    public WizardShellViewModel Shell { get; }

    public bool IsComplete => Wizard.IsComplete;

    public event EventHandler? Completed;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Wizard.PropertyChanged -= OnWizardPropertyChanged;
        foreach (var navigation in _navigationSignals)
        {
            navigation.NavigationChanged -= OnStepNavigationChanged;
        }
        _navigationSignals.Clear();
    }

    private void OnWizardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WizardViewModel.IsComplete) && Wizard.IsComplete)
        {
            RaiseCompleted();
        }
    }

    private void OnStepNavigationChanged(object? sender, EventArgs e) => Wizard.RefreshNavigation();

    private void RaiseCompleted()
    {
        if (_completedRaised)
        {
            return;
        }
        _completedRaised = true;
        Completed?.Invoke(this, EventArgs.Empty);
    }
}
