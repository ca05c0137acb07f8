/*
 * Checks that ticking the agreement on the add-voice page writes voice consent to the same file
 * store that VoiceAvailability reads. As a result, the gate for a likeness that already has
 * picture consent moves from NoConsent to Open. A temporary folder made for each test instance
 * holds the store and is deleted on Dispose.
 */
using Calletec.Core.Consent;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Journal;
using DradeDor.Sections.Consent;
using DradeDor.Sections.Library.Voice;

namespace DradeDor.Tests.Voice;

public sealed class AddVoiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("add-voice-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Agreeing_on_the_add_voice_page_opens_the_voice_gate_of_an_existing_likeness()
    {
        var store = new FilePicturedConsentStore(new AppDataPaths(_root));
        // The record carries picture consent only, so the voice gate reports NoConsent until the
        // page adds voice.
        store.Save(new PicturedConsentRecord("ana", "Ana", "model", PicturedConsentWording.Current,
            [PicturedConsentWording.ConsentsBox], DateTimeOffset.UnixEpoch, PicturedTrainingPlace.ThisComputer));
        var gate = new VoiceAvailability(store, () => true, () => true);
        Assert.Equal(VoiceGate.NoConsent, gate.Read("ana").Gate);

        var page = new AddVoiceViewModel(store, registry: null);
        string? added = null;
        page.VoiceAdded += (_, id) => added = id;
        page.FollowLikeness("ana", "Ana");
        // Next stays disabled and the page shows the tick prompt until IsTicked is set.
        Assert.False(page.NextCommand.CanExecute(null));
        Assert.Equal(AddVoiceViewModel.TickToGoOn, page.ReasonLine);

        page.IsTicked = true;
        // Executing Next raises VoiceAdded with the likeness id and saves the consent that opens
        // the gate.
        page.NextCommand.Execute(null);

        Assert.Equal("ana", added);
        Assert.Equal(VoiceGate.Open, gate.Read("ana").Gate);
    }
}
