/*
 * Runs the real close sequence over the program's own host on a temporary profile that counts as
 * set up: consent recorded, the PreparingReady marker written, and one likeness with pictured
 * consent saved. The test walks the work shell the way the window does, into Add a voice and on to
 * the Voice screen, and resolves the passage view model. It then starts the shutdown and waits for
 * the Closing task, so any fault while closing fails the test.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Calletec.Core.Consent;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Journal;
using DradeDor.Ceremony.Passage;
using DradeDor.Composition;
using DradeDor.FirstRun;
using DradeDor.Likeness;
using DradeDor.Onboarding;
using DradeDor.Sections.Consent;
using DradeDor.Sections.Library.Voice;
using DradeDor.Sections.Work;
using DradeDor.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DradeDor.Tests.Start;

/// <summary>The close sequence over the program's own host, on a set-up profile with a likeness.</summary>
[Collection("Avalonia UI thread")]
public sealed class AppCloseTests
{
    [Fact]
    public async Task Closing_with_a_likeness_whose_voice_screen_was_opened_ends_without_a_fault()
    {
        using var profile = new TempProfile();
        var paths = new AppDataPaths(profile.Root);
        // The host is built with the temporary profile as its IAppDataPaths, so every store the
        // host creates writes under that folder.
        using var host = AppHost.BuildWith(services => services.AddSingleton<IAppDataPaths>(paths));
        // Consent recorded with the default wording version plus the PreparingReady marker is the
        // pair that routes startup to the work area, so the root shell's content is a
        // WorkShellViewModel.
        new JsonConsentRecord(paths).Record(DateTimeOffset.UtcNow);
        FirstRunMarkers.Write(paths, FirstRunMarkers.PreparingReady);
        var likeness = host.Services.GetRequiredService<ILikenessIdentityStore>().StartNew("Marisol");
        host.Services.GetRequiredService<IPicturedConsentStore>().Save(new PicturedConsentRecord(likeness.Id, "Marisol", "Marisol",
            PicturedConsentWording.Current, [PicturedConsentWording.ConsentsBox], DateTimeOffset.UtcNow, PicturedTrainingPlace.ThisComputer));

        // As in the window: the work shell, Add a voice agreed to (which opens Voice), then the passage of a run.
        var shell = Assert.IsType<WorkShellViewModel>(host.Services.GetRequiredService<RootShellViewModel>().Content);
        shell.SelectItemCommand.Execute(shell.Groups.Single().Items.Single(item => item.Kind == LikenessItemKind.AddVoice));
        var addVoice = Assert.IsType<AddVoiceViewModel>(shell.Current?.Content);
        // The box has to be ticked before Next moves from Add a voice to the Voice screen.
        addVoice.IsTicked = true;
        addVoice.NextCommand.Execute(null);
        Assert.IsType<VoiceViewModel>(shell.Current?.Content);
        // Resolving it makes the host create the passage view model before the close begins.
        host.Services.GetRequiredService<PassageViewModel>();

        var close = AppClose.Compose(host, _ => Task.CompletedTask, () => false, () => { }, () => { });
        close.OnShutdownRequested(new ShutdownRequestedEventArgs());
        // WaitAsync throws a TimeoutException after 30 seconds, and awaiting a faulted Closing
        // rethrows its fault, so either one fails the test.
        await close.Closing!.WaitAsync(TimeSpan.FromSeconds(30));
    }
}
