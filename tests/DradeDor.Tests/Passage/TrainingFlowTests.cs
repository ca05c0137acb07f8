/*
 * Registers three stub steps in different slots and gives the flow only the training-run slot. It
 * checks that the flow keeps just that step and exposes the same wizard through its shell.
 * Completed must be raised exactly once, although Next is pressed again after the single step
 * completes.
 */
using DradeDor.Navigation;
using DradeDor.Wizard;

namespace DradeDor.Tests.Passage;

/// <summary>The work shell's training flow: the steps it walks and its one completion.</summary>
public sealed class TrainingFlowTests
{
    /// <summary>
    /// Every hook allows progress and nothing skips, so the flow's slot filter alone decides which
    /// steps are walked.
    /// </summary>
    private sealed class Step(WizardSlot slot) : IMainWizardStep
    {
        public WizardSlot Slot { get; } = slot;
        public string Id => Slot.ToString();
        public string Title => Slot.ToString();
        public void Initialize() { }
        public void Enter(WizardDirection direction) { }
        public WizardValidation Validate() => WizardValidation.Valid;
        public LeaveVerdict Leave(WizardDirection direction) => LeaveVerdict.Allow;
        public bool ShouldSkip() => false;
    }

    [Fact]
    public void The_training_flow_walks_only_the_run_and_completes_once()
    {
        var run = new Step(WizardSlot.TrainRun);
        IMainWizardStep[] registered = [new Step(WizardSlot.Project), run, new Step(WizardSlot.Validate)];
        using var flow = new MainWizardFlowViewModel(
            registered, new JobActivityViewModel(), new StatusAreaViewModel(), [WizardSlot.TrainRun]);
        var completed = 0;
        flow.Completed += (_, _) => completed++;

        Assert.Same(run, Assert.Single(flow.Steps));
        Assert.Same(run, flow.Wizard.CurrentStep);
        Assert.Same(flow.Wizard, flow.Shell.Wizard);

        flow.Wizard.NextCommand.Execute(null);
        flow.Wizard.NextCommand.Execute(null);

        Assert.True(flow.IsComplete);
        Assert.Equal(1, completed);
    }
}
