/*
 * The work wizard's Project slot: the photographs the likeness is made from. Forward waits until
 * the draft holds a photograph that will train.
 */
using DradeDor.Navigation;

namespace DradeDor.Wizard.Steps;

/// <summary>The Project slot of the work wizard.</summary>
public sealed class ProjectStep : IMainWizardStep
{
    private readonly IWizardProjectDraft _draft;

    public ProjectStep(IWizardProjectDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        _draft = draft;
    }

    public WizardSlot Slot => WizardSlot.Project;

    public string Id => Slot.ToString();

    public string Title => "Your photographs";

    public void Initialize() { }

    public void Enter(WizardDirection direction) { }

    public WizardValidation Validate() => _draft.IncludedCount > 0
        ? WizardValidation.Valid
        : WizardValidation.Blocked("Add photographs to make a likeness from.");

    public LeaveVerdict Leave(WizardDirection direction) => LeaveVerdict.Allow;

    public bool ShouldSkip() => false;
}
