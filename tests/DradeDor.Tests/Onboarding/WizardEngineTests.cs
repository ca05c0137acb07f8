/*
 * Drives WizardViewModel through stub steps whose validation result, leave verdicts and skip flag
 * each test sets, then checks CurrentStep, node states, blocked reasons and whether commands can
 * run. The stub counts its Initialize calls and records each direction it was entered from, so
 * tests can check the order of Enter calls. The stub has no way to signal that it changed, so
 * after changing one a test calls RefreshNavigation before checking again.
 */
using DradeDor.Navigation;

namespace DradeDor.Tests.Onboarding;

/// <summary>The wizard engine's navigation rules: validation gates Forward, Leave verdicts, skips, Back and jumps.</summary>
public sealed class WizardEngineTests
{
    /// <summary>
    /// Every answer comes from a property that can be changed, so a test can change a step's answer
    /// partway through a walk. Title reuses the id.
    /// </summary>
    private sealed class Step(string id) : IWizardStep
    {
        public string Id => id;
        public string Title => id;
        public string? Blocked { get; set; }
        public bool Skip { get; set; }
        public LeaveVerdict Forward { get; set; } = LeaveVerdict.Allow;
        public LeaveVerdict Backward { get; set; } = LeaveVerdict.Allow;
        public int Initialized { get; private set; }
        public List<WizardDirection> Entered { get; } = [];
        public void Initialize() => Initialized++;
        public void Enter(WizardDirection direction) => Entered.Add(direction);
        /// <summary>
        /// A non-null Blocked becomes a blocked validation carrying that text, and the wizard shows
        /// that text as NextBlockedReason.
        /// </summary>
        public WizardValidation Validate() => Blocked is null ? WizardValidation.Valid : WizardValidation.Blocked(Blocked);
        /// <summary>
        /// Forward gets the Forward verdict and every other direction gets Backward. The jump test
        /// shows a jump to an earlier node being held by Backward.
        /// </summary>
        public LeaveVerdict Leave(WizardDirection direction) => direction == WizardDirection.Forward ? Forward : Backward;
        public bool ShouldSkip() => Skip;
    }

    [Fact]
    public void Forward_waits_for_the_step_to_validate_then_walks_on_and_completes()
    {
        var a = new Step("a") { Blocked = "Attest to continue." };
        var b = new Step("b");
        var wizard = new WizardViewModel([a, b]);

        // The reason is already readable right after construction, before any Next press.
        Assert.Equal("Attest to continue.", wizard.NextBlockedReason);
        Assert.False(wizard.NextCommand.CanExecute(null));
        // Running a command whose CanExecute is false must leave the wizard on the same step.
        wizard.NextCommand.Execute(null);
        Assert.Same(a, wizard.CurrentStep);

        a.Blocked = null;
        // The stub raises nothing when Blocked is cleared, so navigation is recomputed by hand.
        wizard.RefreshNavigation();
        Assert.True(wizard.NextCommand.CanExecute(null));
        wizard.NextCommand.Execute(null);
        Assert.Same(b, wizard.CurrentStep);
        Assert.True(wizard.Nodes[0].IsDone);
        Assert.True(wizard.Nodes[1].IsActive);

        // Next on the last step completes the walk instead of moving on, and Next is disabled
        // afterwards.
        wizard.NextCommand.Execute(null);
        Assert.True(wizard.IsComplete);
        Assert.False(wizard.NextCommand.CanExecute(null));
    }

    [Fact]
    public void Hold_keeps_the_step_silently_and_veto_keeps_it_with_the_reason()
    {
        var a = new Step("a") { Forward = LeaveVerdict.Hold };
        var wizard = new WizardViewModel([a, new Step("b")]);

        // Hold keeps the step like a veto does, but leaves NextBlockedReason null.
        wizard.NextCommand.Execute(null);
        Assert.Same(a, wizard.CurrentStep);
        Assert.Null(wizard.NextBlockedReason);

        a.Forward = LeaveVerdict.Veto("The runtime is still installing.");
        wizard.NextCommand.Execute(null);
        Assert.Same(a, wizard.CurrentStep);
        Assert.Equal("The runtime is still installing.", wizard.NextBlockedReason);
    }

    [Fact]
    public void Skipped_steps_are_passed_over_both_ways_and_a_step_is_initialized_once()
    {
        var a = new Step("a");
        var skipped = new Step("s") { Skip = true };
        var c = new Step("c");
        var wizard = new WizardViewModel([a, skipped, c]);

        // One Next from the first step passes over the skipped middle step without entering it.
        wizard.NextCommand.Execute(null);
        Assert.Same(c, wizard.CurrentStep);
        Assert.True(wizard.Nodes[1].IsSkipped);
        Assert.Empty(skipped.Entered);

        Assert.True(wizard.CanGoBack);
        wizard.BackCommand.Execute(null);
        Assert.Same(a, wizard.CurrentStep);
        // The first step was entered twice, Forward when first shown and Back when returned to,
        // yet Initialize ran only once.
        Assert.Equal([WizardDirection.Forward, WizardDirection.Back], a.Entered);
        Assert.Equal(1, a.Initialized);
        Assert.True(wizard.Nodes[2].IsUpcoming);
    }

    [Fact]
    public void Back_and_jumps_ask_the_step_and_a_veto_holds_with_its_reason()
    {
        var a = new Step("a");
        var b = new Step("b");
        var c = new Step("c") { Backward = LeaveVerdict.Veto("Pause first.") };
        var wizard = new WizardViewModel([a, b, c]);
        // Two presses bring the wizard to the third step, whose Backward verdict is a veto.
        wizard.NextCommand.Execute(null);
        wizard.NextCommand.Execute(null);

        // The current node is not a GoTo target.
        Assert.False(wizard.GoToCommand.CanExecute(wizard.Nodes[2]));
        // Jumping to an earlier node asks the current step with a non-forward direction. The veto
        // keeps the step and puts its reason in BackHeldReason, not NextBlockedReason.
        wizard.GoToCommand.Execute(wizard.Nodes[0]);
        Assert.Same(c, wizard.CurrentStep);
        Assert.Equal("Pause first.", wizard.BackHeldReason);

        c.Backward = LeaveVerdict.Allow;
        wizard.RefreshNavigation();
        wizard.GoToCommand.Execute(wizard.Nodes[0]);
        Assert.Same(a, wizard.CurrentStep);
        // On the first step nothing lies behind, so CanGoBack is false.
        Assert.False(wizard.CanGoBack);
    }

    [Fact]
    public void A_walk_whose_every_step_skips_is_complete_at_once_and_returning_from_the_end_reenters_the_last()
    {
        // The only step skips, so the wizard is complete without any press.
        var all = new WizardViewModel([new Step("a") { Skip = true }]);
        Assert.True(all.IsComplete);

        var last = new Step("b");
        var wizard = new WizardViewModel([last]);
        wizard.NextCommand.Execute(null);
        Assert.True(wizard.IsComplete);
        // ReturnFromTheEnd clears completion and enters the last step again with the Back
        // direction.
        wizard.ReturnFromTheEnd();
        Assert.False(wizard.IsComplete);
        Assert.Same(last, wizard.CurrentStep);
        Assert.Equal(WizardDirection.Back, last.Entered[^1]);
    }
}
