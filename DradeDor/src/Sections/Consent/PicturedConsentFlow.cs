/*
 * Keeps the wizard's consent tick box in step with a persistent consent store and decides whether
 * training may start. Ticking or unticking writes to the store, and a failed write sets the box
 * back, either at once or through the dispatcher. When the draft's likeness id changes, consent
 * tied to the old id is dropped, the abandoned record is removed and the store is read again for
 * the new id. After training, AdoptTrainedIdentity moves or re-keys the draft's record onto the
 * trained id and stamps where training ran. With no store, every check passes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Navigation;
using DradeDor.Wizard;
using Calletec.Core.Cloud;
using Calletec.Core.Consent;
using Calletec.Infrastructure.Consent;
using TrainingPlace = Calletec.Core.Consent.PicturedTrainingPlace;

namespace DradeDor.Sections.Consent;

public sealed partial class PicturedConsentFlow : ObservableObject
{
    private readonly IPicturedConsentStore? _store;
    private readonly IWizardProjectDraft _draft;
    private readonly TimeProvider _clock;
    private readonly Func<TrainingPlace> _place;
    private readonly Func<string> _modelName;
    private readonly Func<CalletecTrainingSetupMode> _trainingSetup;
    private readonly Action _changed;
    private readonly IUiDispatcher? _dispatcher;
    /// <summary>
    /// Id whose record backs the tick when it differs from the draft id, carried from an earlier
    /// training under this draft or adopted afterwards. Unrecording and abandoning never remove the
    /// record under this id.
    /// </summary>
    private string? _trainedLikenessId;
    /// <summary>
    /// Set while the tick is changed from stored state, so OnConsentsChanged does not write that
    /// change back to the store.
    /// </summary>
    private bool _settingFromRecord;
    [ObservableProperty]
    private bool _consents;
    /// <summary>
    /// Last draft id seen, so a LikenessIdChanged event can tell which id was abandoned.
    /// </summary>
    private string? _draftId;

    public PicturedConsentFlow(IPicturedConsentStore? store, IWizardProjectDraft draft, TimeProvider clock, Func<TrainingPlace> place, Func<string> modelName, Action changed, Func<CalletecTrainingSetupMode>? trainingSetup = null, IUiDispatcher? dispatcher = null)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(place);
        ArgumentNullException.ThrowIfNull(modelName);
        ArgumentNullException.ThrowIfNull(changed);
        _store = store;
        _draft = draft;
        _clock = clock;
        _place = place;
        _modelName = modelName;
        _trainingSetup = trainingSetup ?? (() => CalletecTrainingSetupMode.CloudOnly);
        _changed = changed;
        _dispatcher = dispatcher;
        _draftId = _draft.LikenessId;
        // Order matters here. TickFromTheRecord returns early while Consents is true, so the old
        // consent must be cleared first or the new id's record would never be read.
        _draft.LikenessIdChanged += (_, _) =>
        {
            ForgetAnotherLikenessesConsent();
            TickFromTheRecord();
            _changed();
        };
        TickFromTheRecord();
    }

    public bool IsConnected => _store is not null;

    /// <summary>
    /// With a store, the tick alone is not enough. A record that permits upload must also exist
    /// under the draft id or the carried trained id.
    /// </summary>
    public bool PermitsStart => _store is null || (Consents && (Permits(_draft.LikenessId) || Permits(_trainedLikenessId)));

    private bool Permits(string? likenessId)
    {
        try
        {
            return !string.IsNullOrEmpty(likenessId) && PicturedConsentPolicy.PermitsUpload(_store?.Find(likenessId));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public bool PermitsTrainingAgainAs(string? likenessId) => _store is null || (PermitsStart && Permits(likenessId));

    /// <summary>
    /// Matches the draft id, the trained id, or any record whose DraftLikenessId names the current
    /// draft. Null or empty ids never match, and a missing store matches everything.
    /// </summary>
    public bool IsTheDraftOf(string? likenessId)
    {
        if (_store is null)
        {
            return true;
        }

        if (likenessId is null || likenessId.Length == 0)
        {
            return false;
        }

        return string.Equals(_draft.LikenessId, likenessId, StringComparison.Ordinal)
            || string.Equals(_trainedLikenessId, likenessId, StringComparison.Ordinal)
            || WasTickedUnderThisDraft(likenessId);
    }

    private bool WasTickedUnderThisDraft(string likenessId)
    {
        var store = _store;
        var draftId = _draft.LikenessId;
        if (store is null || draftId is null || draftId.Length == 0)
        {
            return false;
        }

        try
        {
            return string.Equals(store.Find(likenessId)?.DraftLikenessId, draftId, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public string ConsentRegionLine => ConsentCopy.ConsentRegionLineFor(_trainingSetup());

    public void RaiseTrainingPlaceWording() => OnPropertyChanged(nameof(ConsentRegionLine));

    public PicturedConsentRecord? LastRecorded { get; private set; }

    public bool HasRecorded => LastRecorded is not null;

    public string RecordedConfirmation => LastRecorded is { } record
        ? ConsentCopy.ConsentRecorded(RecordedAtLocal(record))
        : string.Empty;

    public DateTimeOffset? RecordedAt => LastRecorded is { } record ? RecordedAtLocal(record) : null;

    private DateTimeOffset RecordedAtLocal(PicturedConsentRecord record) => TimeZoneInfo.ConvertTime(record.RecordedAtUtc, _clock.LocalTimeZone);

    public string? NotRecordedLine { get; private set; }

    public bool ShowsNotRecordedLine => NotRecordedLine is not null;

    /// <summary>
    /// For example, existing boxes containing "voice" give back consents and voice, while a null
    /// record gives only consents.
    /// </summary>
    private static string[] KeptVoiceBox(PicturedConsentRecord? existing) =>
        existing?.BoxesTicked.Contains("voice", StringComparer.Ordinal) == true ? ["consents", "voice"] : ["consents"];

    private bool Unrecord()
    {
        var store = _store;
        if (store is null)
        {
            return false;
        }

        var draftId = _draft.LikenessId;
        // A record carried from training is left in place. Only the draft's own record is removed,
        // and Withdraw is used when the store cannot remove.
        if (draftId is {Length: > 0} && !string.Equals(draftId, _trainedLikenessId, StringComparison.Ordinal))
        {
            try
            {
                try
                {
                    store.Remove(draftId);
                }
                catch (NotSupportedException)
                {
                    store.Withdraw(draftId, _clock.GetUtcNow());
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // Returning false makes OnConsentsChanged put the tick back.
                ShowNotRecorded("The change was not saved, so consent still stands. Calletec could not write its record on this computer.");
                return false;
            }
        }

        // Local state is cleared only after the store write has succeeded or was not needed.
        ShowNotRecorded(null);
        LastRecorded = null;
        _trainedLikenessId = null;
        RaiseRecorded();
        _changed();
        return true;
    }

    private string LikenessName()
    {
        var name = _modelName();
        return string.IsNullOrWhiteSpace(name) ? "Unnamed likeness" : name.Trim();
    }

    /// <summary>
    /// Restores the tick from the store. It first tries the draft's own record, then the last
    /// permitting record made under this draft for another id, which becomes the trained id. It
    /// does nothing when already ticked, when there is no draft id, or when reading fails.
    /// </summary>
    private void TickFromTheRecord()
    {
        if (_store is null || Consents)
        {
            return;
        }

        var draftId = _draft.LikenessId;
        if (draftId is not {Length: > 0})
        {
            return;
        }

        PicturedConsentRecord? existing;
        PicturedConsentRecord? carried;
        try
        {
            existing = _store.Find(draftId);
            // The other id's record is searched for only when the draft's own record does not
            // permit upload. LastOrDefault takes the last match in the store's List order.
            carried = PicturedConsentPolicy.PermitsUpload(existing) ? null : _store.List()
                .LastOrDefault(record => string.Equals(record.DraftLikenessId, draftId, StringComparison.Ordinal)
                    && !string.Equals(record.LikenessId, draftId, StringComparison.Ordinal)
                    && PicturedConsentPolicy.PermitsUpload(record));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }

        if (PicturedConsentPolicy.PermitsUpload(existing))
        {
            LastRecorded = existing;
            SetFromRecord(true);
            RaiseRecorded();
        }
        else if (carried is not null)
        {
            LastRecorded = carried;
            _trainedLikenessId = carried.LikenessId;
            SetFromRecord(true);
            RaiseRecorded();
        }
    }

    private void ForgetAnotherLikenessesConsent()
    {
        var previous = _draftId;
        _draftId = _draft.LikenessId;
        // A first id or a cleared id is only noted. Nothing is removed in that case.
        if (previous is null || _draftId is null || string.Equals(previous, _draftId, StringComparison.Ordinal))
        {
            return;
        }

        RemoveAbandoned(previous);
        // The abandoned record is removed even when there is no local consent to clear.
        if (!Consents && LastRecorded is null && _trainedLikenessId is null)
        {
            return;
        }

        LastRecorded = null;
        _trainedLikenessId = null;
        SetFromRecord(false);
        ShowNotRecorded(null);
        RaiseRecorded();
    }

    private void SetFromRecord(bool value)
    {
        // The finally block resets the flag even if a change handler throws, so later user ticks
        // still reach the store.
        _settingFromRecord = true;
        try
        {
            Consents = value;
        }
        finally
        {
            _settingFromRecord = false;
        }
    }

    private void ShowNotRecorded(string? line)
    {
        // Skips duplicate notifications when the line is unchanged.
        if (string.Equals(NotRecordedLine, line, StringComparison.Ordinal))
        {
            return;
        }

        NotRecordedLine = line;
        OnPropertyChanged(nameof(NotRecordedLine));
        OnPropertyChanged(nameof(ShowsNotRecordedLine));
    }

    /// <summary>
    /// Clears consent for a fresh start, after removing the given abandoned draft's record.
    /// _changed fires only when something was actually cleared.
    /// </summary>
    public void BeginAgain(string? abandonedDraftId = null)
    {
        RemoveAbandoned(abandonedDraftId);
        if (!HasRecorded && _trainedLikenessId is null && !Consents)
        {
            return;
        }

        LastRecorded = null;
        _trainedLikenessId = null;
        SetFromRecord(false);
        ShowNotRecorded(null);
        RaiseRecorded();
        _changed();
    }

    private void RemoveAbandoned(string? abandonedDraftId)
    {
        var store = _store;
        // Never removes the record the trained id relies on. Store failures are swallowed, so
        // abandoning never throws.
        if (store is null || string.IsNullOrWhiteSpace(abandonedDraftId) || string.Equals(abandonedDraftId, _trainedLikenessId, StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            store.Remove(abandonedDraftId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
        }
    }

    private void RaiseRecorded()
    {
        OnPropertyChanged(nameof(PermitsStart));
        OnPropertyChanged(nameof(HasRecorded));
        OnPropertyChanged(nameof(RecordedConfirmation));
        OnPropertyChanged(nameof(RecordedAt));
    }

    /// <summary>
    /// Runs once training has its final likeness id. It moves the draft's record there, makes sure
    /// a permitting record exists, then stamps the place and clears AwaitsStart. It returns false
    /// on any listed store failure or when no permitting record can be placed, and it adopts the
    /// trained id only on success.
    /// </summary>
    public bool AdoptTrainedIdentity(string? trainedLikenessId)
    {
        var store = _store;
        if (store is null || string.IsNullOrWhiteSpace(trainedLikenessId))
        {
            return true;
        }

        // A move is attempted only when the draft has an id that differs from the trained one.
        if (!string.IsNullOrWhiteSpace(_draft.LikenessId) && !string.Equals(_draft.LikenessId, trainedLikenessId, StringComparison.Ordinal))
        {
            try
            {
                store.Move(_draft.LikenessId, trainedLikenessId);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        try
        {
            if (!CarryTheRecordOnto(store, trainedLikenessId))
            {
                return false;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        try
        {
            var place = _place() == TrainingPlace.Cloud ? PicturedTrainingPlace.Cloud : PicturedTrainingPlace.ThisComputer;
            var record = store.Find(trainedLikenessId);
            if (record is not null)
            {
                var updated = record with { TrainedAt = place, AwaitsStart = false };
                // Records with this wording version also get their model and person names
                // rewritten to the current likeness name.
                if (string.Equals(record.WordingVersion, "2026-11-09", StringComparison.Ordinal))
                {
                    var name = LikenessName();
                    updated = updated with { ModelName = name, PersonPictured = name };
                }

                // Record equality skips the save when neither the place, AwaitsStart nor the names
                // changed.
                if (updated != record)
                {
                    store.Save(updated);
                    // LastRecorded is refreshed only when a confirmation is already showing.
                    if (LastRecorded is not null)
                    {
                        LastRecorded = updated;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        _trainedLikenessId = trainedLikenessId;
        return true;
    }

    private bool CarryTheRecordOnto(IPicturedConsentStore store, string trainedLikenessId)
    {
        if (PicturedConsentPolicy.PermitsUpload(store.Find(trainedLikenessId)))
        {
            return true;
        }

        // Falls back to the carried record only when the box is ticked and a distinct trained id
        // is known. The record is saved re-keyed to the new id, and a re-read confirms that it
        // permits upload.
        if (!Consents || _trainedLikenessId is not {Length: > 0} draftId || string.Equals(draftId, trainedLikenessId, StringComparison.Ordinal))
        {
            return false;
        }

        var record = store.Find(draftId);
        if (record is null || !PicturedConsentPolicy.PermitsUpload(record))
        {
            return false;
        }

        store.Save(record with { LikenessId = trainedLikenessId });
        return PicturedConsentPolicy.PermitsUpload(store.Find(trainedLikenessId));
    }

    partial void OnConsentsChanged(bool value)
    {
        if (_settingFromRecord || _store is null)
        {
            return;
        }

        // A true result means the store kept up with the user's change, so the tick stands.
        if (value ? Record() : Unrecord())
        {
            return;
        }

        // Without a dispatcher, the box is reverted at once, guarded so the revert is not written
        // back.
        if (_dispatcher is null)
        {
            SetFromRecord(!value);
            return;
        }

        // The posted revert applies only if the box still shows the failed value, so a later user
        // change is not undone.
        _dispatcher.Post(() =>
        {
            if (Consents == value)
            {
                SetFromRecord(!value);
            }
        });
    }
}
