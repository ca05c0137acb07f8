/*
 * Records the tick: the draft likeness's consent, under the pictured-consent wording, at
 * the place the training runs, keeping a voice box already given. A failed write leaves the box
 * unticked and says the record was not saved.
 */
using Calletec.Core.Consent;
using Calletec.Infrastructure.Consent;
using TrainingPlace = Calletec.Core.Consent.PicturedTrainingPlace;

namespace DradeDor.Sections.Consent;

public sealed partial class PicturedConsentFlow
{
    private bool Record()
    {
        var store = _store;
        var draftId = _draft.LikenessId;
        if (store is null || draftId is not { Length: > 0 })
        {
            return false;
        }

        PicturedConsentRecord record;
        try
        {
            var existing = store.Find(draftId);
            var name = LikenessName();
            var place = _place() == TrainingPlace.Cloud ? PicturedTrainingPlace.Cloud : PicturedTrainingPlace.ThisComputer;
            record = new PicturedConsentRecord(
                LikenessId: draftId,
                PersonPictured: name,
                ModelName: name,
                WordingVersion: PicturedConsentWording.Current,
                BoxesTicked: KeptVoiceBox(existing),
                RecordedAtUtc: _clock.GetUtcNow(),
                TrainedAt: place,
                DraftLikenessId: draftId,
                VoiceScopeGivenAtUtc: existing?.WithdrawnAtUtc is null ? existing?.VoiceScopeGivenAtUtc : null,
                VoiceWordingVersion: existing?.WithdrawnAtUtc is null ? existing?.VoiceWordingVersion : null,
                AwaitsStart: true);
            store.Save(record);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Returning false makes OnConsentsChanged take the tick back.
            ShowNotRecorded("Consent was not recorded. Calletec could not write its record on this computer.");
            return false;
        }

        ShowNotRecorded(null);
        LastRecorded = record;
        RaiseRecorded();
        _changed();
        return true;
    }
}
