/*
 * Drives ModelsAndConsentsViewModel against an in-memory catalogue holding one given consent that
 * covers the voice. The withdraw command only raises a notice in the NoticeBox; the change happens
 * when that notice's GoOnCommand runs. The voiceGoes flag sets what DeleteVoice returns. This lets
 * the tests cover a voice that is deleted and one that is kept, which the screen reports through
 * WithdrawNotSaved.
 */
using Calletec.Core.Consent;
using DradeDor.Controls;
using DradeDor.Navigation;
using DradeDor.Sections.Consent;

namespace DradeDor.Tests.Consent;

/// <summary>Models and consents: a withdrawal asks first, is saved, and takes the stored voice with it.</summary>
public sealed class ConsentWithdrawTests
{
    /// <summary>
    /// Holds one row and replaces it on Withdraw with a Withdrawn copy dated a day after the epoch.
    /// Every voice deletion asked for is recorded, whatever the answer.
    /// </summary>
    private sealed class Catalogue(bool voiceGoes) : IModelConsentCatalogue
    {
        public ModelConsentRow Row { get; private set; } = new(
            "Ada model", "Ada", PicturedConsentStatus.Given, PicturedTrainingPlace.ThisComputer, "ada",
            GivenAtUtc: DateTimeOffset.UnixEpoch, CoversVoice: true);

        public List<string> VoicesDeleted { get; } = [];

        public IReadOnlyList<ModelConsentRow> List() => [Row];

        public ModelConsentRow Withdraw(string likenessId) =>
            Row = Row with { Consent = PicturedConsentStatus.Withdrawn, WithdrawnAtUtc = DateTimeOffset.UnixEpoch.AddDays(1) };

        public bool DeleteVoice(string likenessId)
        {
            VoicesDeleted.Add(likenessId);
            return voiceGoes;
        }
    }

    /// <summary>
    /// Both dispatchers run posted work inline, so a command's effects are visible as soon as
    /// Execute returns.
    /// </summary>
    private static (ModelsAndConsentsViewModel Screen, NoticeBox Box) Open(Catalogue catalogue)
    {
        var box = new NoticeBox(new InlineUiDispatcher());
        return (new ModelsAndConsentsViewModel(catalogue, box, new InlineUiDispatcher()), box);
    }

    [Fact]
    public void Withdrawing_asks_then_saves_and_deletes_the_stored_voice()
    {
        var catalogue = new Catalogue(voiceGoes: true);
        var (screen, box) = Open(catalogue);
        var row = Assert.Single(screen.Rows);

        row.WithdrawCommand.Execute(null);
        // The consent is still Given here, because the first command only asks.
        Assert.Equal(PicturedConsentStatus.Given, catalogue.Row.Consent);
        box.Current!.GoOnCommand.Execute(null);

        Assert.Equal("Consent withdrawn", row.ConsentLabel);
        Assert.Equal(["ada"], catalogue.VoicesDeleted);
        Assert.False(row.ShowsWithdraw);
        Assert.Null(row.VoiceLabel);
        Assert.Null(screen.WithdrawNotSaved);
    }

    [Fact]
    public void A_voice_that_could_not_be_deleted_is_named_and_kept_for_another_try()
    {
        var catalogue = new Catalogue(voiceGoes: false);
        var (screen, box) = Open(catalogue);

        screen.Rows[0].WithdrawCommand.Execute(null);
        box.Current!.GoOnCommand.Execute(null);

        // The consent is withdrawn even though the voice could not be deleted.
        Assert.Equal(PicturedConsentStatus.Withdrawn, catalogue.Row.Consent);
        // The screen keeps a message about the voice that stayed, so it can be tried again.
        Assert.NotNull(screen.WithdrawNotSaved);
    }
}
