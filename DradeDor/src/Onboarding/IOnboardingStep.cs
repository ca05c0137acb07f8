/*
 * The onboarding step framework: a step holds one slot of the first-run flow (the flow sorts by
 * slot), a group stands for several wizard steps walked inline, and a step may ask the flow to move
 * on by itself (after a hold it took in Leave).
 */
using DradeDor.Navigation;

namespace DradeDor.Onboarding;

/// <summary>The place a step takes in the first-run flow; the flow walks them in this order.</summary>
public enum OnboardingStepSlot
{
    Welcome,
    Preparing,
}

/// <summary>One step of the first-run flow.</summary>
public interface IOnboardingStep : IWizardStep, IDisposable
{
    public OnboardingStepSlot Slot { get; }
}

/// <summary>An onboarding step that is walked as several wizard steps of its own.</summary>
public interface IOnboardingStepGroup : IOnboardingStep
{
    public IReadOnlyList<IWizardStep> WizardSteps { get; }
}

/// <summary>A step that asks the flow to go forward on its own (the end of a hold).</summary>
public interface IOnboardingAdvanceSignal
{
    public event EventHandler? AdvanceRequested;
}

/// <summary>A card of a machine chooser (drive, GPU) that may or may not be picked.</summary>
public interface IMachineChoiceEntry
{
    public bool CanBePicked { get; }
}

/// <summary>How a readiness line or caption is lettered.</summary>
public enum MachineMark
{
    None,
    Good,
    Warn,
    Error,
}

/// <summary>Where one piece of the setup strip stands.</summary>
public enum InstallPartState
{
    Waiting,
    Downloading,
    Live,
    Paused,
    Done,
    Failed,
}

/// <summary>
/// The stages of preparing the machine, in the order they run: the machine check, the store, the
/// tools (downloaded, then unpacked), the models, and ready.
/// </summary>
public enum PreparingStage
{
    Certifying,
    ChoosingTheStore,
    InstallingTheTools,
    Unpacking,
    StagingTheModels,
    Ready,
}

/// <summary>What an install brings: everything the work needs, or the photograph tools alone.</summary>
public enum InstallScope
{
    Everything,
    PhotographToolsOnly,
}
