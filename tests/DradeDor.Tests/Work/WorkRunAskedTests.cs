/*
 * Tests RunAsked, which holds the owner's ask for a run together with its agreement and
 * age-confirmed photographs. The second test checks how the work shell reacts when the ask is made
 * and withdrawn. It builds the full app host on a temporary profile, writing consent and the
 * first-run marker first. With those in place, the root shell's content is the work shell.
 */
using Calletec.Infrastructure.Journal;
using DradeDor.Composition;
using DradeDor.FirstRun;
using DradeDor.Navigation;
using DradeDor.Onboarding;
using DradeDor.Sections.Work;
using DradeDor.Tests.Start;
using DradeDor.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DradeDor.Tests.Work;

/// <summary>The owner's ask for a run, which the work shell and the passage starter read.</summary>
[Collection("Avalonia UI thread")]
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
        // The second Withdraw acts on an ask already withdrawn; two changes in all are expected
        // across the ask and both withdrawals.
        asked.Withdraw();
        Assert.False(asked.IsAsked);
        Assert.Null(asked.AgeConfirmedPhotographs);
        Assert.Equal(2, changes);
    }

    [Fact]
    public void A_withdrawn_ask_leaves_the_window_on_New_likeness()
    {
        using var profile = new TempProfile();
        var paths = new AppDataPaths(profile.Root);
        using var host = AppHost.BuildWith(services => services.AddSingleton<IAppDataPaths>(paths));
        new JsonConsentRecord(paths).Record(DateTimeOffset.UtcNow);
        FirstRunMarkers.Write(paths, FirstRunMarkers.PreparingReady);
        var shell = Assert.IsType<WorkShellViewModel>(host.Services.GetRequiredService<RootShellViewModel>().Content);
        var asked = host.Services.GetRequiredService<IRunAsked>();
        // An ask with no agreement and no photographs is enough to move the shell to the training
        // tab.
        asked.Ask(null, null);
        Assert.Equal("training", shell.Current?.Id);

        // Clear and start again on New likeness unticks the agreement, which withdraws the ask.
        shell.Show(WorkShellViewModel.NewLikenessTabId);
        // Withdrawing after the move to New likeness leaves the shell there rather than sending it
        // to another tab.
        asked.Withdraw();

        Assert.Equal(WorkShellViewModel.NewLikenessTabId, shell.Current?.Id);
    }
}
