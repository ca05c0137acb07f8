/*
 * Builds and drives a first-run wizard from a set of onboarding steps. The constructor sorts the
 * steps by slot, rejects an empty set or a repeated slot, and narrows the walk to the Welcome step
 * when the first-run state reports the app is set up. It then flattens step groups into one list
 * of wizard steps and hands that list to a WizardViewModel. It subscribes to each walked step's
 * navigation and advance signals so a step can refresh Back/Next or move the wizard forward
 * itself. Completed fires at most once, and Dispose undoes every subscription and disposes the
 * steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using DradeDor.Motion;
using DradeDor.Navigation;

namespace DradeDor.Onboarding;

/// <summary>
/// First-run onboarding flow: an ordered set of steps walked across one wizard surface.
/// The walk is flat — a nested step group contributes its own wizard steps inline — so
/// there is exactly one Back/Next for the whole flow.
/// </summary>
public sealed class OnboardingFlowViewModel : IDisposable
{
    private readonly WizardViewModel _wizard;
    private readonly List<IWizardNavigationSignal> _navigationSignals = [];
    private readonly List<IOnboardingAdvanceSignal> _advanceSignals = [];
    private bool _completedRaised;
    private bool _disposed;

    /// <summary>
    /// <paramref name="firstRun"/> is optional. When supplied and it reports a fully set up
    /// run, the walk is narrowed to the Welcome step; otherwise every step is walked.
    /// </summary>
    public OnboardingFlowViewModel(
        IEnumerable<IOnboardingStep> steps,
        IAppMotion motion,
        DradeDor.FirstRun.IFirstRunState? firstRun = null)
    {
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(motion);

        // OrderBy is stable, so steps sharing a slot keep their input order, but the next loop
        // rejects any such pair anyway.
        var ordered = steps.OrderBy(s => s.Slot).ToArray();
        if (ordered.Length == 0)
        {
            throw new ArgumentException("The onboarding flow needs at least one step.", nameof(steps));
        }

        var slots = new HashSet<OnboardingStepSlot>();
        foreach (var step in ordered)
        {
            if (!slots.Add(step.Slot))
            {
                throw new ArgumentException($"Two onboarding steps claim the same slot '{step.Slot}'.", nameof(steps));
            }
        }
        Steps = ordered;

        var chosen = ordered;
        // Comparing to true treats a missing first-run state as not set up, so the full walk is
        // used.
        if (firstRun?.Assess().IsSetUp == true)
        {
            var location = ordered.Where(step => step.Slot == OnboardingStepSlot.Welcome).ToArray();
            // If no step holds the Welcome slot, the narrowing is dropped and every step is still
            // walked.
            if (location.Length > 0)
            {
                chosen = location;
            }
        }
        // For example, slots Welcome, a group holding three wizard steps, then one plain step give
        // five wizard steps; the group itself is never a wizard step.
        IWizardStep[] walked = [.. chosen.SelectMany(Walked)];

        _wizard = new WizardViewModel(walked, motion);
        _wizard.PropertyChanged += OnWizardPropertyChanged;
        foreach (var step in walked)
        {
            if (step is IWizardNavigationSignal navigation)
            {
                navigation.NavigationChanged += OnStepNavigationChanged;
                _navigationSignals.Add(navigation);
            }
            if (step is IOnboardingAdvanceSignal advance)
            {
                advance.AdvanceRequested += OnStepAdvanceRequested;
                _advanceSignals.Add(advance);
            }
        }
        // The handler below only reacts to later IsComplete changes, so a wizard that is already
        // complete here must raise Completed directly.
        if (_wizard.IsComplete)
        {
            RaiseCompleted();
        }
    }

    /// <summary>The onboarding steps in slot order.</summary>
    public IReadOnlyList<IOnboardingStep> Steps { get; }

    public WizardViewModel Wizard => _wizard;

    /// <summary>True once every step in the flow has been advanced through.</summary>
    public bool IsComplete => _wizard.IsComplete;

    public event EventHandler? Completed;

    public void Dispose()
    {
        // A second Dispose returns here, so steps are never disposed twice.
        if (_disposed)
        {
            return;
        }

        _wizard.PropertyChanged -= OnWizardPropertyChanged;
        foreach (var navigation in _navigationSignals)
        {
            navigation.NavigationChanged -= OnStepNavigationChanged;
        }
        foreach (var advance in _advanceSignals)
        {
            advance.AdvanceRequested -= OnStepAdvanceRequested;
        }
        _navigationSignals.Clear();
        _advanceSignals.Clear();

        // Every ordered step is disposed, including steps left out of a narrowed walk.
        foreach (var step in Steps)
        {
            step.Dispose();
        }
        _disposed = true;
    }

    /// <summary>
    /// A group contributes only its own WizardSteps; any other step is walked as itself.
    /// </summary>
    private static IEnumerable<IWizardStep> Walked(IOnboardingStep step) =>
        step is IOnboardingStepGroup group
            ? group.WizardSteps
            : [step];

    private void OnWizardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WizardViewModel.IsComplete) && _wizard.IsComplete)
        {
            RaiseCompleted();
        }
    }

    /// <summary>
    /// A step's navigation signal makes the wizard recompute its Back/Next state.
    /// </summary>
    private void OnStepNavigationChanged(object? sender, EventArgs e) => _wizard.RefreshNavigation();

    private void OnStepAdvanceRequested(object? sender, EventArgs e)
    {
        // Only the step on screen may drive the flow; ignore an advance from a step walked past.
        if (!ReferenceEquals(_wizard.CurrentStep, sender))
        {
            return;
        }

        ((ICommand)_wizard.NextCommand).Execute(null);
    }

    private void RaiseCompleted()
    {
        // The flag makes Completed fire once, even when both the constructor and the property
        // handler see completion.
        if (_completedRaised)
        {
            return;
        }
        _completedRaised = true;
        Completed?.Invoke(this, EventArgs.Empty);
    }
}
