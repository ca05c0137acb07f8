/*
 * Drives OnboardingFlowViewModel with stub steps to pin down its ordering and navigation rules.
 * The flow places steps by their slot, not by the order they are passed in, and lists a group's
 * inner wizard steps in its place. A first-run state that reports a set-up machine leaves only
 * Welcome. Two steps in one slot throw. An advance request counts only when it comes from the step
 * now on screen.
 */
using Avalonia.Animation.Easings;
using DradeDor.FirstRun;
using DradeDor.Motion;
using DradeDor.Navigation;
using DradeDor.Onboarding;

namespace DradeDor.Tests.Onboarding;

/// <summary>The first-run flow: slot order, groups walked inline, the set-up narrowing, and a step's own advance.</summary>
public sealed class OnboardingFlowTests
{
    /// <summary>
    /// Shared motion settings handed to every flow built here; no assertion depends on their
    /// timings.
    /// </summary>
    private static readonly IAppMotion Motion = new AppMotion(false, TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(1), new LinearEasing(), TimeSpan.FromMilliseconds(80));

    /// <summary>
    /// Stub step that is also its own advance signal. Verdict sets what Leave answers, Disposed
    /// records disposal, and RequestAdvance raises AdvanceRequested the way a step that finishes by
    /// itself would.
    /// </summary>
    private class Step(string id, OnboardingStepSlot slot) : IOnboardingStep, IOnboardingAdvanceSignal
    {
        public OnboardingStepSlot Slot => slot;
        public string Id => id;
        public string Title => id;
        public LeaveVerdict Verdict { get; set; } = LeaveVerdict.Allow;
        public bool Disposed { get; private set; }
        public event EventHandler? AdvanceRequested;
        public void RequestAdvance() => AdvanceRequested?.Invoke(this, EventArgs.Empty);
        public void Initialize() { }
        public void Enter(WizardDirection direction) { }
        public WizardValidation Validate() => WizardValidation.Valid;
        public LeaveVerdict Leave(WizardDirection direction) => Verdict;
        public bool ShouldSkip() => false;
        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// Group step in the Preparing slot. The flow is expected to list its inner steps, not the
    /// group itself.
    /// </summary>
    private sealed class Group(params IWizardStep[] steps) : Step("preparing", OnboardingStepSlot.Preparing), IOnboardingStepGroup
    {
        public IReadOnlyList<IWizardStep> WizardSteps => steps;
    }

    private sealed class State(bool setUp) : IFirstRunState
    {
        /// <summary>
        /// Passes setUp into the first three fields of the assessment and fixed values into the
        /// last three.
        /// </summary>
        public FirstRunAssessment Assess() => new(setUp, setUp, setUp, false, false, true);
    }

    [Fact]
    public void Steps_walk_in_slot_order_with_a_group_inline_and_the_flow_completes_once()
    {
        var inner1 = new Step("machine", OnboardingStepSlot.Preparing);
        var inner2 = new Step("tools", OnboardingStepSlot.Preparing);
        var welcome = new Step("welcome", OnboardingStepSlot.Welcome);
        var flow = new OnboardingFlowViewModel([new Group(inner1, inner2), welcome], Motion);
        var completed = 0;
        flow.Completed += (_, _) => completed++;

        // Welcome comes first even though it is passed after the group, and machine and tools
        // stand where the group would.
        Assert.Equal(["welcome", "machine", "tools"], flow.Wizard.Steps.Select(s => s.Id));
        // Three Next presses: two move across the three steps and the third goes past the last
        // one, which completes the flow. Completed must fire exactly once.
        for (var i = 0; i < 3; i++) flow.Wizard.NextCommand.Execute(null);
        Assert.True(flow.IsComplete);
        Assert.Equal(1, completed);

        // Disposing the flow disposes the steps it holds.
        flow.Dispose();
        Assert.True(welcome.Disposed);
    }

    [Fact]
    public void A_set_up_machine_walks_the_welcome_step_alone()
    {
        var flow = new OnboardingFlowViewModel(
            [new Step("welcome", OnboardingStepSlot.Welcome), new Step("preparing", OnboardingStepSlot.Preparing)],
            Motion, new State(setUp: true));

        Assert.Equal(["welcome"], flow.Wizard.Steps.Select(s => s.Id));
    }

    [Fact]
    public void Two_steps_in_one_slot_are_refused()
    {
        Assert.Throws<ArgumentException>(() => new OnboardingFlowViewModel(
            [new Step("a", OnboardingStepSlot.Welcome), new Step("b", OnboardingStepSlot.Welcome)], Motion));
    }

    [Fact]
    public void Only_the_step_on_screen_may_advance_the_flow_after_its_hold()
    {
        var welcome = new Step("welcome", OnboardingStepSlot.Welcome) { Verdict = LeaveVerdict.Hold };
        var next = new Step("preparing", OnboardingStepSlot.Preparing);
        var flow = new OnboardingFlowViewModel([welcome, next], Motion);

        // The Hold verdict keeps the wizard on Welcome even though Next was pressed.
        flow.Wizard.NextCommand.Execute(null);
        Assert.Same(welcome, flow.Wizard.CurrentStep);
        // A request from a step that is not on screen is ignored.
        next.RequestAdvance();
        Assert.Same(welcome, flow.Wizard.CurrentStep);

        welcome.Verdict = LeaveVerdict.Allow;
        // Once Leave allows, the shown step's own request moves the flow on to the next step.
        welcome.RequestAdvance();
        Assert.Same(next, flow.Wizard.CurrentStep);
    }
}
