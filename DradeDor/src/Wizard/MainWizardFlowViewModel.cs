/*
 * One guided flow of the work shell: the work wizard's steps that hold the slots asked for, in
 * slot order, walked by one wizard and framed by a hosted wizard shell. Completed is raised once,
 * when the wizard completes (or at once for a flow that is complete when built).
 */
using System.ComponentModel;
using DradeDor.Motion;
using DradeDor.Navigation;

namespace DradeDor.Wizard;

public sealed class MainWizardFlowViewModel : IDisposable
{
    private readonly List<IWizardNavigationSignal> _navigationSignals = [];
    private bool _completedRaised;
    private bool _disposed;

    public MainWizardFlowViewModel(
        IEnumerable<IMainWizardStep> steps,
        JobActivityViewModel activity,
        StatusAreaViewModel status,
        IReadOnlyCollection<WizardSlot>? slots = null,
        IAppMotion? motion = null)
    {
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(activity);
        ArgumentNullException.ThrowIfNull(status);

        Steps = [.. steps.Where(step => slots is null || slots.Contains(step.Slot)).OrderBy(step => step.Slot)];
        if (Steps.Count == 0)
        {
            throw new ArgumentException("The flow holds none of the slots it was asked for.", nameof(slots));
        }

        Wizard = motion is null ? new WizardViewModel(Steps) : new WizardViewModel(Steps, motion);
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
    }

    /// <summary>The flow's steps in slot order.</summary>
    public IReadOnlyList<IMainWizardStep> Steps { get; }

    public WizardViewModel Wizard { get; }

    /// <summary>The frame the work shell shows for this flow.</summary>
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
        if (e.PropertyName == nameof(WizardViewModel.IsComplete) && Wizard.IsComplete && !_completedRaised)
        {
            _completedRaised = true;
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnStepNavigationChanged(object? sender, EventArgs e) => Wizard.RefreshNavigation();
}
