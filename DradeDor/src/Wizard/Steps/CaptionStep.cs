/*
 * The work wizard's Caption slot: the trigger word the likeness answers to and how photographs
 * are captioned. Forward waits for a trigger word.
 */
using DradeDor.Navigation;

namespace DradeDor.Wizard.Steps;

/// <summary>The Caption slot of the work wizard.</summary>
public sealed class CaptionStep : IMainWizardStep
{
    private readonly IWizardProjectDraft _draft;

    public CaptionStep(IWizardProjectDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        _draft = draft;
    }

    public WizardSlot Slot => WizardSlot.Caption;

    public string Id => Slot.ToString();

    public string Title => "How your photographs are described";

    public void Initialize() { }

    public void Enter(WizardDirection direction) { }

    public WizardValidation Validate() => string.IsNullOrWhiteSpace(_draft.Trigger)
        ? WizardValidation.Blocked("Give the likeness a word to answer to.")
        : WizardValidation.Valid;

    public LeaveVerdict Leave(WizardDirection direction) => LeaveVerdict.Allow;

    public bool ShouldSkip() => false;
}
