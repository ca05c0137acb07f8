/*
 * The training run's place in the work wizard (slot TrainRun): a wizard step that carries the
 * passage host, whose passage and crown the step's view shows. Arriving here is what starts or
 * re-attaches a run (PassageAutoStarter watches the wizard's current step).
 */
using DradeDor.Navigation;
using DradeDor.Wizard;

namespace DradeDor.Ceremony.Passage;

public sealed class PassageStep : IMainWizardStep, IDisposable
{
    public PassageStep(CeremonyPassageHostViewModel host)
    {
        Host = host ?? throw new ArgumentNullException(nameof(host));
    }

    /// <summary>The run host: the passage, the crown and the worker calls between them.</summary>
    public CeremonyPassageHostViewModel Host { get; }

    /// <summary>The run's title bar, set by the work shell that shows this step.</summary>
    public RunHeaderViewModel? Header { get; set; }

    public WizardSlot Slot => WizardSlot.TrainRun;

    public string Id => Slot.ToString();

    public string Title => "Training";

    public void Initialize()
    {
    }

    public void Enter(WizardDirection direction)
    {
    }

    public WizardValidation Validate() => WizardValidation.Valid;

    public LeaveVerdict Leave(WizardDirection direction) => LeaveVerdict.Allow;

    public bool ShouldSkip() => false;

    public void Dispose()
    {
        Header?.Dispose();
        Host.Dispose();
    }
}
