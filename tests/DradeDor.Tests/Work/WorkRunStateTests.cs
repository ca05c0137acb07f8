using DradeDor.Navigation;

namespace DradeDor.Tests.Work;

/// <summary>The window's run state: holds keep the run present, and a run left going is confirmed.</summary>
public sealed class WorkRunStateTests
{
    [Fact]
    public void A_run_is_held_while_any_hold_stands()
    {
        var run = new RunInFlight();
        var changes = 0;
        run.Changed += (_, _) => changes++;

        var first = run.Hold();
        var second = run.Hold();
        Assert.Equal(RunPresence.Held, run.Presence);
        first.Dispose();
        first.Dispose();
        Assert.Equal(RunPresence.Held, run.Presence);
        second.Dispose();

        Assert.Equal(RunPresence.None, run.Presence);
        Assert.Equal(0, run.Holds);
        Assert.Equal(4, changes);
    }

    [Fact]
    public async Task A_run_an_earlier_session_left_going_is_present_until_it_is_gone()
    {
        var going = true;
        var run = new RunInFlight(_ => Task.FromResult(going));

        Assert.Equal(RunPresence.None, run.Presence);
        Assert.Equal(RunPresence.LeftGoing, await run.ConfirmAsync());
        using (run.Hold())
            Assert.Equal(RunPresence.Held, run.Presence);

        going = false;
        Assert.Equal(RunPresence.None, await run.ConfirmAsync());
    }

    [Fact]
    public void An_ask_carries_its_agreement_until_withdrawn()
    {
        var asked = new RunAsked();
        var changes = 0;
        asked.Changed += (_, _) => changes++;
        var agreement = new Calletec.Infrastructure.Transport.TrainingAgreement("v2", DateTimeOffset.UnixEpoch, "owner");

        asked.Ask(agreement, new HashSet<string> { "a.jpg" });
        Assert.True(asked.IsAsked);
        Assert.Same(agreement, asked.Agreement);

        asked.Withdraw();
        asked.Withdraw();
        Assert.False(asked.IsAsked);
        Assert.Null(asked.AgeConfirmedPhotographs);
        Assert.Equal(2, changes);
    }
}
