/*
 * Owns the single standing store on the user's RunPod account through its whole life. Turning on
 * makes and probes a store and writes the record; moving makes a second store and keeps the first
 * as the one being left; settling deletes that first store once the new one holds everything;
 * turning off deletes both. The preference record is the one source of what is standing, and every
 * operation reads it first and writes or clears it last. The four changing operations queue on one
 * semaphore, while ReadAsync only reads and runs beside them; ownership claims keep a store a run
 * is using from being deleted, and each make or delete is appended to the job journal.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Calletec.Core.Training;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod.Provision;
using Calletec.Infrastructure.Transfer;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Keeping the model on RunPod between runs, as one owned thing: the copy, the likenesses the
/// copy holds, and the choice. Turning it on, turning it off, moving it and reading what it
/// holds all go through here, one at a time, and every store made or deleted is noted in the
/// journal.
/// </summary>
public sealed class StandingStoreSwitch : IDisposable
{
    /// <summary>
    /// The record every operation starts from and ends by writing or clearing.
    /// </summary>
    private readonly IStandingStoreRecord _record;
    private readonly IRentedRunStores _stores;
    private readonly IRentedStorePlacer _placer;
    /// <summary>
    /// Says which volumes a rented run is using; TurnOff, SettleMove and ReadAsync consult it, and
    /// MakeAndProve claims the new store in it for the length of its probe.
    /// </summary>
    private readonly IRentedRunStoreOwnership _ownership;
    private readonly IBaseModelCatalogue _models;
    private readonly IJobJournal _journal;
    private readonly TimeProvider _clock;

    /// <summary>
    /// One permit, so turning on, off, moving and settling never overlap and each writes the record
    /// it read; ReadAsync and the properties do not wait on it.
    /// </summary>
    private readonly SemaphoreSlim _switching = new(1, 1);

    /// <summary>Builds the switch from the seams the copies and their placement already work through.</summary>
    public StandingStoreSwitch(
        IStandingStoreRecord record,
        IRentedRunStores stores,
        IRentedStorePlacer placer,
        IRentedRunStoreOwnership ownership,
        IBaseModelCatalogue models,
        IJobJournal journal,
        TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(stores);
        ArgumentNullException.ThrowIfNull(placer);
        ArgumentNullException.ThrowIfNull(ownership);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(clock);
        _record = record;
        _stores = stores;
        _placer = placer;
        _ownership = ownership;
        _models = models;
        _journal = journal;
        _clock = clock;
    }

    /// <summary>What is standing, if the setting is on; read without awaiting so a surface can show it without a round trip.</summary>
    public StandingStore? Current => _record.Current;

    /// <summary>The model's files as the head pins them.</summary>
    public IReadOnlyList<StandingStoreModelFile> ModelFiles => StandingStoreModel.AllFilesFor(_models.Head);

    /// <summary>The size the owner sentence is said in: the standing store's, or the one the model's files need.</summary>
    public int Gigabytes => _record.Current?.Gigabytes ?? StandingStore.GigabytesFor(StandingStoreModel.Bytes(ModelFiles));

    /// <summary>
    /// Turns the setting on: a store is made where one can be, it is proven reachable, and its
    /// record is written. A store already standing is returned as it is.
    /// </summary>
    /// <exception cref="StandingStoreRefusedException">The store could not be made, or the choice could not be written; nothing is billed then either.</exception>
    public async Task<StandingStore> TurnOnAsync(CancellationToken cancellationToken = default)
    {
        // Waited before the try, so a cancelled wait throws without holding the permit and the
        // finally never releases one it did not take.
        await _switching.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var already = _record.Current;
            // An existing record is returned even without an S3 key, so repeating the command
            // never makes a second store.
            if (already is not null)
            {
                return already;
            }
            // Checked before a place is chosen, so nothing is made on the account when the key is
            // missing.
            if (!_stores.HasS3Key)
            {
                throw new StandingStoreRefusedException(StandingStoreCopy.NoS3Key);
            }
            var place = await _placer
                .PlaceStandingAsync(awayFrom: null, cancellationToken)
                .ConfigureAwait(false);
            var store = await MakeAndProveAsync(place, cancellationToken).ConfigureAwait(false);
            // Gigabytes still comes from the model files here because nothing is recorded yet; the
            // store starts with no likenesses and nothing being left.
            var standing = new StandingStore(store, Gigabytes, _clock.GetUtcNow(), Array.Empty<StandingStoreLikeness>(), null);
            // The store exists but nothing points at it if the write fails, so it is deleted
            // before the refusal is thrown and the journal never notes it as made.
            if (!_record.Write(standing))
            {
                await DeleteQuietlyAsync(store).ConfigureAwait(false);
                throw new StandingStoreRefusedException(StandingStoreCopy.NotRecorded);
            }
            Note(RentedStoreJournalNotes.StandingStoreMade(store.VolumeId, standing.Gigabytes, store.DataCentre));
            return standing;
        }
        finally
        {
            _switching.Release();
        }
    }

    /// <summary>
    /// Turns the setting off: the store the record names, and the one being left by a move,
    /// are deleted from RunPod and the record is cleared. The local model copy and the local
    /// likenesses are untouched. Nothing is deleted while a rented run is using either store.
    /// </summary>
    public async Task<StandingStoreEnding> TurnOffAsync(CancellationToken cancellationToken = default)
    {
        await _switching.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var standing = _record.Current;
            if (standing is null)
            {
                return StandingStoreEnding.NothingToDelete;
            }
            // Either store being mounted stops the whole turn-off before any delete, so the record
            // is never cleared with one store deleted and the other kept.
            if (_ownership.IsLive(standing.Store.VolumeId)
                || (standing.Leaving is { } leavingNow && _ownership.IsLive(leavingNow.VolumeId)))
            {
                // Deleting a volume a run's card mounts would lose that card; the run is the
                // only thing that knows when its own work is over.
                return StandingStoreEnding.LeftForARun;
            }
            // Both stores, because a store being left still holds a likeness the owner turned
            // the store on to keep; a refusal on either is the ending the user is told.
            var ending = await DeleteWithALineAsync(standing.Store, cancellationToken)
                .ConfigureAwait(false);
            // NotDeleted from either delete wins; otherwise the ending is the current store's, so
            // Deleted followed by an already gone leaving store still reads Deleted.
            var leaving = standing.Leaving;
            if (leaving is not null)
            {
                var gone = await DeleteWithALineAsync(leaving, cancellationToken).ConfigureAwait(false);
                if (gone == StandingStoreEnding.NotDeleted)
                {
                    ending = StandingStoreEnding.NotDeleted;
                }
            }
            // Cleared whatever ending came back, keyed by the current store's volume id; a
            // cancellation thrown from a delete skips this and leaves the record as it was.
            _record.Clear(standing.Store.VolumeId);
            return ending;
        }
        finally
        {
            _switching.Release();
        }
    }

    /// <summary>
    /// Starts moving the store to the best-stocked place a card here can reach, leaving the
    /// copy it has. The new store is made and proven, the record is pointed at it with the
    /// old one kept as the store being left, and the old one is deleted once the move is
    /// settled. Null is nothing standing, or a move already underway.
    /// </summary>
    /// <exception cref="StandingStoreRefusedException">The new store could not be made, or the choice could not be written.</exception>
    public async Task<StandingStore?> MoveAsync(CancellationToken cancellationToken = default)
    {
        await _switching.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var standing = _record.Current;
            // A move in progress is not replaced, since the record has room for only one store
            // being left.
            if (standing is null || standing.IsMoving)
            {
                return null;
            }
            // The current data centre is passed as the place to avoid, so the placer is asked for
            // somewhere else.
            var place = await _placer
                .PlaceStandingAsync(awayFrom: standing.Store.DataCentre, cancellationToken)
                .ConfigureAwait(false);
            // Gigabytes now reads the standing record's size, so the new store is made the same
            // size as the old.
            var store = await MakeAndProveAsync(place, cancellationToken).ConfigureAwait(false);
            // The copy keeps the size and the list of likenesses, which the new store does not
            // hold yet; SettleMoveAsync waits for that list to be present there before the old
            // store goes.
            var moving = standing with
            {
                Store = store,
                MadeUtc = _clock.GetUtcNow(),
                Leaving = standing.Store,
            };
            if (!_record.Write(moving))
            {
                await DeleteQuietlyAsync(store).ConfigureAwait(false);
                throw new StandingStoreRefusedException(StandingStoreCopy.NotRecorded);
            }
            Note(RentedStoreJournalNotes.StandingStoreMoving(store.VolumeId, store.DataCentre, standing.Store.VolumeId));
            return moving;
        }
        finally
        {
            _switching.Release();
        }
    }

    /// <summary>
    /// Finishes a move if nothing is using the old store and the new one holds both the model
    /// and every likeness the store is recorded to hold: the old store is deleted and only then
    /// is it forgotten. False is no move, or a move still underway. The model the new store
    /// holds is checked file by file against what the old one held.
    /// </summary>
    public async Task<bool> SettleMoveAsync(CancellationToken cancellationToken = default)
    {
        await _switching.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var standing = _record.Current;
            if (standing?.Leaving is not { } leaving)
            {
                return false;
            }
            // A run mounting the old store keeps the move open; a later call can settle it.
            if (_ownership.IsLive(leaving.VolumeId))
            {
                return false;
            }
            // Both stores are checked against the same file list, so the two presence lists line
            // up index by index.
            var files = ModelFiles;
            var onOld = await PresentAsync(leaving, files, cancellationToken).ConfigureAwait(false);
            var onNew = await PresentAsync(standing.Store, files, cancellationToken).ConfigureAwait(false);
            // The new store must hold, at the right length, every file the old one held; files
            // missing on both do not block. Old [true,true,false] against new [true,false,true]
            // fails on the second file. An old store that cannot be read asks for every file.
            var modelArrived = onNew is not null
                && (onOld is null
                    ? onNew.All(held => held)
                    : !onOld.Where((held, index) => held && !onNew[index]).Any());
            // The move waits until the new store holds the model and every likeness, whether or
            // not the old store answers.
            var likenessesArrived = await LikenessesPresentAsync(standing.Store, standing.Likenesses, cancellationToken).ConfigureAwait(false)
                    == standing.Likenesses.Count;
            // A null likeness count from a failed read never equals the recorded count, so that
            // also waits.
            if (!(modelArrived && likenessesArrived))
            {
                return false;
            }
            // The new store's id is passed so the journal line reads as a move rather than a
            // plain delete; an old store already gone answers AlreadyGone, and a refused or
            // unreachable delete keeps the move open for a later call.
            if (await DeleteWithALineAsync(leaving, cancellationToken, standing.Store.VolumeId).ConfigureAwait(false)
                == StandingStoreEnding.NotDeleted)
            {
                return false;
            }
            // Only Leaving is cleared; the current store, its size and its likenesses are written
            // back unchanged.
            _record.Write(standing with { Leaving = null });
            return true;
        }
        finally
        {
            _switching.Release();
        }
    }

    /// <summary>
    /// Reads what the standing store contains, and whether the place a new store would be put
    /// right now is a better one than the place the store is in. Null is not standing, so
    /// there is nothing to show.
    /// </summary>
    public async Task<StandingStoreReading?> ReadAsync(CancellationToken cancellationToken = default)
    {
        // Runs without taking the semaphore, so it can be called while a switching operation is
        // underway.
        var standing = _record.Current;
        if (standing is null)
        {
            return null;
        }
        var files = ModelFiles;
        var present = await PresentAsync(standing.Store, files, cancellationToken).ConfigureAwait(false);
        var likenesses = await LikenessesPresentAsync(standing.Store, standing.Likenesses, cancellationToken).ConfigureAwait(false);
        string? better = null;
        // A store being moved gets no better place, so the page never offers a second move that
        // MoveAsync would answer with null.
        if (!standing.IsMoving)
        {
            try
            {
                var place = await _placer.PlaceStandingAsync(awayFrom: null, cancellationToken).ConfigureAwait(false);
                // Compared ignoring case, so the same place returned in different case is not
                // offered as a move.
                better = string.Equals(place, standing.Store.DataCentre, StringComparison.OrdinalIgnoreCase) ? null : place;
            }
            catch (Exception unknown) when (
                unknown is RentedStoreNotPlaceableException
                    or Provision.RentedEndpointUnavailableException
                    or RunPodException
                    or HttpRequestException)
            {
                // The better place is advice; not knowing it leaves the reading without one.
            }
        }
        // Null presence from an unreadable store stays null in the file count rather than reading
        // as zero files; the in-use flag looks only at the current store.
        return new StandingStoreReading(
            standing,
            present?.Count(held => held),
            files.Count,
            likenesses,
            better,
            _ownership.IsLive(standing.Store.VolumeId));
    }

    /// <summary>
    /// How many of the likenesses recorded as living in the store are in it still: present and
    /// of the length the copy recorded. A failed read is told as null, not checkable.
    /// </summary>
    private async Task<int?> LikenessesPresentAsync(
        RentedRunStore store,
        IReadOnlyList<StandingStoreLikeness> likenesses,
        CancellationToken cancellationToken)
    {
        // An empty list answers 0 without opening a transport, so a store with no likenesses
        // recorded is never read.
        if (likenesses.Count == 0)
        {
            return 0;
        }
        var transport = _stores.TransportFor(store);
        try
        {
            var present = 0;
            foreach (var likeness in likenesses)
            {
                // A key present at a different length is not counted, so a partly copied likeness
                // does not count as arrived.
                if (await transport.GetLengthAsync(likeness.StoreKey, cancellationToken).ConfigureAwait(false) == likeness.Length)
                {
                    present++;
                }
            }
            return present;
        }
        catch (Exception unknown) when (
            unknown is IOException or UnauthorizedAccessException or HttpRequestException)
        {
            // One failed read makes the whole count null rather than a partial number.
            return null;
        }
        finally
        {
            (transport as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Whether each file of the model is in the store at the length it should have. Null is a
    /// store that could not be read.
    /// </summary>
    private async Task<IReadOnlyList<bool>?> PresentAsync(
        RentedRunStore store,
        IReadOnlyList<StandingStoreModelFile> files,
        CancellationToken cancellationToken)
    {
        var transport = _stores.TransportFor(store);
        try
        {
            // Only the RunPod volume transport has a probe; other transports go straight to
            // reading lengths.
            if (transport is RunPodVolumeAssetTransport volume)
            {
                // A store that cannot be reached is told as unreadable rather than read as a
                // store with no model in it.
                await volume.ProbeAsync(cancellationToken).ConfigureAwait(false);
            }
            var present = new List<bool>(files.Count);
            foreach (var file in files)
            {
                // Added in the order of files, which SettleMoveAsync relies on when comparing two
                // lists by index.
                present.Add(await transport.GetLengthAsync(file.StoreKey, cancellationToken).ConfigureAwait(false) == file.Length);
            }
            return present;
        }
        catch (Exception unknown) when (
            unknown is IOException or UnauthorizedAccessException or HttpRequestException)
        {
            return null;
        }
        finally
        {
            (transport as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Makes the store in the given place and proves it can be reached with the S3 key; a
    /// store that cannot be is deleted again and the refusal is said in the user's words.
    /// </summary>
    private async Task<RentedRunStore> MakeAndProveAsync(string place, CancellationToken cancellationToken)
    {
        RentedRunStore store;
        try
        {
            // Gigabytes is the recorded size when a record stands and the model files' size when
            // none does, so TurnOn and Move share this path.
            store = await _stores.CreateStandingAsync(place, Gigabytes, cancellationToken).ConfigureAwait(false);
        }
        catch (RentedStoreNotCreatedException refused)
        {
            // WordsOf turns the inner cause into the parenthesised reason, or null when there was
            // none, which gives NotCreated's bare wording.
            throw new StandingStoreRefusedException(StandingStoreCopy.NotCreated(WordsOf(refused.InnerException)), refused);
        }
        // Claimed before the probe, so the store being proven is not taken for one nothing
        // owns; the claim is released once the probe is over.
        _ownership.Reserve(store);
        var transport = _stores.TransportFor(store);
        try
        {
            if (transport is RunPodVolumeAssetTransport volume)
            {
                await volume.ProbeAsync(cancellationToken).ConfigureAwait(false);
            }
            return store;
        }
        catch (Exception probeFailed) when (probeFailed is UnauthorizedAccessException or IOException or HttpRequestException or OperationCanceledException)
        {
            // Deleted with no token before anything is rethrown, so even a cancelled probe does
            // not leave a store that no record names.
            await DeleteQuietlyAsync(store).ConfigureAwait(false);
            // Cancellation is rethrown as it is rather than turned into a refusal the user is
            // shown.
            if (probeFailed is OperationCanceledException)
            {
                throw;
            }
            // A refused key gets its own sentence; an IO or HTTP failure quotes its message, so
            // "Connection refused." reads "RunPod could not make the room for your model
            // (Connection refused). Nothing is on your account."
            throw new StandingStoreRefusedException(
                probeFailed is UnauthorizedAccessException
                    ? StandingStoreCopy.S3KeyRefused
                    : StandingStoreCopy.NotCreated(probeFailed.Message),
                probeFailed);
        }
        finally
        {
            (transport as IDisposable)?.Dispose();
            // On failure this runs after the quiet delete, so the claim covers the store until it
            // is gone or handed back to the caller.
            _ownership.Release(store.VolumeId);
        }
    }

    /// <summary>
    /// Deletes once and notes the result in the journal; a refusal or an unreachable RunPod is
    /// noted and answered as NotDeleted.
    /// </summary>
    private async Task<StandingStoreEnding> DeleteWithALineAsync(RentedRunStore store, CancellationToken cancellationToken, string? moved = null)
    {
        try
        {
            var deleted = await _stores.DeleteAsync(store, cancellationToken).ConfigureAwait(false);
            // With a moved-to id the line is always the moved note, whether the delete returned
            // true or false.
            Note(moved is null
                ? deleted
                    ? RentedStoreJournalNotes.StandingStoreDeleted(store.VolumeId)
                    : RentedStoreJournalNotes.StandingStoreAlreadyGone(store.VolumeId)
                : RentedStoreJournalNotes.StandingStoreMoved(store.VolumeId, moved));
            return deleted ? StandingStoreEnding.Deleted : StandingStoreEnding.AlreadyGone;
        }
        catch (RunPodException refused)
        {
            // Wire details are stripped from RunPod's message before it is noted; cancellation is
            // not caught and passes to the caller.
            Note(RentedStoreJournalNotes.StandingStoreNotDeleted(store.VolumeId, RunPodFault.WithoutWire(refused.Message).Trim()));
        }
        catch (HttpRequestException unreachable)
        {
            Note(RentedStoreJournalNotes.StandingStoreNotDeleted(store.VolumeId, unreachable.Message));
        }
        return StandingStoreEnding.NotDeleted;
    }

    /// <summary>A delete whose outcome is not asked for by anything, used to unwind a store that never got a record to point at.</summary>
    private async Task DeleteQuietlyAsync(RentedRunStore store)
    {
        try
        {
            // No token, so the unwinding delete still runs when the caller's token has already
            // cancelled.
            await _stores.DeleteAsync(store, CancellationToken.None).ConfigureAwait(false);
        }
        catch (RunPodException)
        {
            // Nothing on the record refers to the store, so nothing is told.
        }
        catch (HttpRequestException)
        {
            // The same.
        }
    }

    /// <summary>
    /// After disposal the semaphore throws ObjectDisposedException from its wait, so any later
    /// switching call fails there.
    /// </summary>
    public void Dispose() => _switching.Dispose();

    /// <summary>
    /// Notes belong to no job, so the default job id is used, and they are stamped with the
    /// injected clock.
    /// </summary>
    private void Note(string note) => _journal.Append(JobJournalEntry.Noted(default(JobId), note, _clock.GetUtcNow()));

    /// <summary>The account a refusal already wears, so quoting it does not wear it twice.</summary>
    /// <remarks>
    /// A RunPod refusal is quoted without its wire details, or described as a whole when
    /// nothing else remains; any other cause is quoted by its message.
    /// </remarks>
    private static string? WordsOf(Exception? cause)
    {
        if (cause is RunPodException runPod)
        {
            var words = RunPodFault.WithoutWire(runPod.Message).Trim();
            return words.Length > 0 ? words : runPod.Describe();
        }
        return cause?.Message;
    }
}
