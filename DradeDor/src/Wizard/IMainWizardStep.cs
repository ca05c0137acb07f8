/*
 * A step of the work wizard: a wizard step that holds one slot of the training flow. The flow
 * walks the slots it is built with, in slot order.
 */
using DradeDor.Navigation;

namespace DradeDor.Wizard;

/// <summary>The places of the work wizard, in the order a flow walks them.</summary>
public enum WizardSlot
{
    Project,
    Validate,
    Caption,
    TrainSettings,
    TrainRun,
}

/// <summary>One step of the work wizard.</summary>
public interface IMainWizardStep : IWizardStep
{
    public WizardSlot Slot { get; }
}
