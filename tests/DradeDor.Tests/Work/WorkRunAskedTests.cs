using DradeDor.Navigation;

namespace DradeDor.Tests.Work;

/// <summary>The owner's ask for a run, which the work shell and the passage starter read.</summary>
public sealed class WorkRunAskedTests
{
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
