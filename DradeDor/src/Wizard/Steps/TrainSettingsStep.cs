/*
 * The work wizard's TrainSettings slot: the training settings view model over the draft, refreshed
 * on each arrival. Forward waits until the settings are valid.
 */
using DradeDor.Licensing;
using DradeDor.Navigation;

namespace DradeDor.Wizard.Steps;

/// <summary>The TrainSettings slot of the work wizard.</summary>
public sealed class TrainSettingsStep : IMainWizardStep
{
    private readonly IWizardProjectDraft _draft;

    public TrainSettingsStep(IWizardProjectDraft draft, IEntitlementWatch? entitlements = null, StatusAreaViewModel? status = null)
    {
        ArgumentNullException.ThrowIfNull(draft);
        _draft = draft;
        Settings = new TrainSettingsViewModel(draft, entitlements, status);
    }

    public TrainSettingsViewModel Settings { get; }

    public WizardSlot Slot => WizardSlot.TrainSettings;

    public string Id => Slot.ToString();

    public string Title => "How the likeness is trained";

    public void Initialize() { }

    public void Enter(WizardDirection direction) => Settings.Refresh();

    public WizardValidation Validate() => _draft.TrainingSettings.Validate() is { Count: > 0 } failures
        ? WizardValidation.Blocked(failures[0])
        : WizardValidation.Valid;

    public LeaveVerdict Leave(WizardDirection direction) => LeaveVerdict.Allow;

    public bool ShouldSkip() => false;
}
