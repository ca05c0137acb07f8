/*
 * Retires the app's own RunPod key path once, across as many opens as it takes. RetireOnceAsync
 * checks the key files, then uses the job journal and the live-volume ownership to decide whether
 * a rented run may still hold a store. When nothing is out, it lists and deletes this install's
 * stores and checks for named endpoints. Only then does it remove the key files and write the
 * marker. Three small files in the settings directory carry state between opens: the marker, the
 * told file that keeps notices to one showing, and the waits file that counts launches for runs
 * that have not ended.
 */
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod.Model;
using Calletec.Infrastructure.RunPod.Provision;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Removes the RunPod key files from this computer, and the stores Calletec made
/// with them from the RunPod account, once. A marker file records that it has
/// been done.
///
/// Nothing is deleted while a rented run may still be using a store, and a run
/// that never ends is given up on after enough launches and time. Whatever
/// happens is told to the user once, through a small file of what was already
/// told, and the retirement runs again on every open until the marker is written.
/// </summary>
public sealed class OwnKeyPathRetirement
{
    /// <summary>
    /// Whether the one-time retirement has been done, on its own file in the
    /// settings directory.
    /// </summary>
    public const string MarkerFileName = "own-key-path-retired";

    /// <summary>
    /// Tokens written one per line to the told file; SayOnce and WasTold match them by ordinal
    /// comparison to decide whether a notice was already shown.
    /// </summary>
    private const string ToldWaiting = "waiting-for-a-run";
    private const string ToldUnreadable = "key-unreadable";
    private const string ToldJournalUnreadable = "journal-unreadable";
    private const string ToldKeysStay = "keys-stay";
    private const string ToldCannotReachKeysStay = "cannot-reach-keys-stay";

    /// <summary>
    /// How many launches a run that has not ended has to be seen in before it is
    /// given up on. The launches are counted in a file in the settings directory.
    /// </summary>
    public const int LaunchesBeforeGivingUp = 3;

    /// <summary>How long after its submission a run that has not ended is given up on.</summary>
    public static TimeSpan GiveUpAfter => RunPodLimits.MaximumJobTtl;

    /// <summary>
    /// The told file and the waits file sit beside the marker in the settings directory.
    /// ForgetWhatWasTold deletes both once the marker is written.
    /// </summary>
    public const string ToldFileName = "own-key-path-told";
    public const string WaitsFileName = "own-key-path-waits";

    private readonly IAppDataPaths _paths;
    private readonly IProviderKeyStore _keys;
    private readonly IStandingStoreRecord _record;
    private readonly IRentedRunStores _stores;
    private readonly IJobJournal _journal;
    private readonly IRentedRunStoreOwnership _ownership;
    /// <summary>
    /// The sessions store and the control factory are optional. Without sessions, the
    /// render-session step is skipped. Without a control factory, no endpoints are reported as
    /// left.
    /// </summary>
    private readonly IRenderSessionStore? _sessions;
    private readonly ProvisioningControlFactory? _control;
    private readonly TimeProvider _clock;

    public OwnKeyPathRetirement(
        IAppDataPaths paths,
        IProviderKeyStore keys,
        IStandingStoreRecord record,
        IRentedRunStores stores,
        IJobJournal journal,
        IRentedRunStoreOwnership ownership,
        IRenderSessionStore? sessions = null,
        ProvisioningControlFactory? control = null,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(stores);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(ownership);
        _paths = paths;
        _keys = keys;
        _record = record;
        _stores = stores;
        _journal = journal;
        _ownership = ownership;
        _sessions = sessions;
        _control = control;
        // The clock dates both the give-up age check in WhatIsOut and the journal notes.
        _clock = clock ?? TimeProvider.System;
    }

    public string MarkerPath => Path.Combine(_paths.Root, "settings", MarkerFileName);

    private string ToldPath => Path.Combine(_paths.Root, "settings", ToldFileName);
    private string WaitsPath => Path.Combine(_paths.Root, "settings", WaitsFileName);

    /// <summary>
    /// Nothing is removed locally until every store asked about has answered and the endpoints
    /// could be listed. Every early return before the last one leaves the marker unwritten, so the
    /// whole sequence runs again on the next call.
    /// </summary>
    public async Task<OwnKeyRetirementResult> RetireOnceAsync(CancellationToken cancellationToken = default)
    {
        if (File.Exists(MarkerPath)) return OwnKeyRetirementResult.AlreadyDone;

        // Reads the state of every key kind. One unreadable file stops everything, since removing
        // the others would leave that one behind unnoticed.
        var readStates = Enum.GetValues<ProviderKeyKind>().Select(_keys.ReadState).ToArray();

        if (readStates.Contains(ProviderKeyReadState.Unreadable))
            return SayOnce(ToldUnreadable,
                sentence: "A RunPod key file on this computer could not be read, so Calletec has left its RunPod stores and " +
                          "keys as they are. If Calletec is used under another Windows account here, opening it there removes " +
                          "them. You can also delete the stores, and your RunPod key, in the RunPod console.",
                tone: OwnKeyRetirementTone.Caution);

        var standing = _record.Current;
        var session = _sessions?.Recorded;
        // A file in the NotAKey state still counts as something to remove. MarkRetired's result
        // becomes MarkerWritten, so a failed marker write lets a later open try again.
        if (standing == null && session == null &&
            !readStates.Any(state =>
                state is ProviderKeyReadState.Present or ProviderKeyReadState.NotAKey))
        {
            // No key file and nothing recorded: there is nothing of this path
            // left to tear down.
            return new OwnKeyRetirementResult(MarkRetired(), Copy: null, Tone: OwnKeyRetirementTone.Account);
        }

        // WhatIsOut runs only past the key checks, so an open that stops earlier does not add to
        // the launch counts in the waits file.
        var wait = WhatIsOut();
        if (wait.Unreadable)
            return SayOnce(ToldJournalUnreadable,
                sentence: "Calletec could not read its record of rented runs on this computer, so it has left its RunPod " +
                          "stores and the keys on this computer as they are. The next time you open Calletec it will try again.",
                tone: OwnKeyRetirementTone.Caution);
        if (wait.Out)
            return SayOnce(ToldWaiting,
                sentence: "A run on your RunPod account has not finished, so Calletec has left its RunPod stores and the keys " +
                          "on this computer as they are. They are removed the first time you open Calletec after the run is over.",
                tone: OwnKeyRetirementTone.Account);

        // Runs given up on no longer block the teardown. The stores they rented are kept out of
        // the standing and session deletes below.
        var givenUp = wait.GivenUp;

        // Listing and deleting the stores needs the provisioning key.
        if (_keys.ReadState(ProviderKeyKind.Provisioning) != ProviderKeyReadState.Present)
            return CannotReach();

        IReadOnlyList<RentedRunStoreListing> listed;
        try
        {
            listed = await _stores.ListOursAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (RunPodException ex) when (IsTheKey(ex.Failure))
        {
            // Unauthorized, forbidden and not-found answers are taken to mean the key cannot reach
            // the account, so the path continues as if no provisioning key were present.
            return CannotReach();
        }
        catch (RunPodException)
        {
            // This message is not written to the told file, so it comes back on every open whose
            // listing fails the same way.
            return OwnKeyRetirementResult.Failed(
                "The stores on your RunPod account could not be listed, so any that remain may still be billing. The keys " +
                "on this computer were kept, and the next time you open Calletec it will try again.");
        }
        catch (HttpRequestException)
        {
            return OwnKeyRetirementResult.Failed(
                "The stores on your RunPod account could not be listed, so any that remain may still be billing. The keys " +
                "on this computer were kept, and the next time you open Calletec it will try again.");
        }

        // A record that cannot be read cannot be told to be clear, so nothing
        // is deleted and the next open asks again.
        if (!RentedRunStoreKeep.TryOf(_ownership, _sessions, _record, replacing: null, out var keep))
            return SayOnce(ToldJournalUnreadable,
                sentence: "Calletec could not read its record of rented runs on this computer, so it has left its RunPod " +
                          "stores and the keys on this computer as they are. The next time you open Calletec it will try again.",
                tone: OwnKeyRetirementTone.Caution);

        // Only the stores this install made are swept.
        var ours = RentedRunStoreSweep.ThisInstalls(listed, _stores.ThisInstall);
        // Volume ids of stores held by given-up runs. Runs without a readable store are dropped by
        // OfType.
        var left = givenUp.Select(run => run.StoreVolumeId).OfType<string>().ToHashSet(StringComparer.Ordinal);
        var tally = new Tally();

        // The standing record's stores go, unless a given-up run still has
        // them, and the record is cleared once each has answered.
        if (standing != null)
        {
            // The standing store and its leaving store are each asked about. A store in left
            // counts as answered without being asked.
            var standingAnswered = await TryDeleteUnlessLeftAsync(standing.Store, left, tally, cancellationToken).ConfigureAwait(false);
            // &= does not short-circuit, so the leaving store is asked about even when the first
            // delete was refused.
            if (standing.Leaving is { } leaving)
                standingAnswered &= await TryDeleteUnlessLeftAsync(leaving, left, tally, cancellationToken).ConfigureAwait(false);
            // The record is cleared only when every one of its stores answered: deleted, already
            // gone, or left to a given-up run.
            if (standingAnswered) _record.Clear(standing.Store.VolumeId);
        }

        // The same for the recorded render session's store.
        if (session != null && _sessions != null)
        {
            var sessionAnswered = await TryDeleteUnlessLeftAsync(session.Store, left, tally, cancellationToken).ConfigureAwait(false);
            if (sessionAnswered) _sessions.Clear(session.Store.VolumeId);
        }

        // The sweep skips any store already asked about this open, whether it succeeded or not,
        // and any store in keep. Each store is therefore asked at most once per open.
        foreach (var listing in ours)
            if (!tally.Asked(listing.Store.VolumeId) && !keep.Contains(listing.Store.VolumeId))
                await TryDeleteAsync(listing.Store, tally, cancellationToken).ConfigureAwait(false);

        // Endpoints are only listed, not deleted; when they cannot be listed the
        // keys stay for the next open.
        var endpointsLeft = await EndpointsLeftAsync(cancellationToken).ConfigureAwait(false);

        // One refusal is enough to keep the keys and leave the marker unwritten. The journal note
        // still records what was deleted.
        if (tally.NotDeleted.Count > 0)
        {
            Note(tally, endpointsLeft, keysRemoved: false, givenUp);
            return OwnKeyRetirementResult.Failed(
                OwnKeyRetirementCopy.CouldNotDelete(tally.NotDeleted, tally.FirstWhy));
        }

        // Null means the endpoints could not be listed, which is different from an empty list. The
        // keys stay, and this notice is not kept to one showing.
        if (endpointsLeft == null)
        {
            Note(tally, endpointsLeft, keysRemoved: false, givenUp);
            return new OwnKeyRetirementResult(
                MarkerWritten: false,
                OwnKeyRetirementCopy.EndpointsUnknown(tally.Deleted.Count),
                OwnKeyRetirementTone.Caution);
        }

        // The keys come off only once every store asked about has answered and the endpoints are
        // known.
        bool keysRemoved = RemoveKeys();

        // Nothing new to say when the keys stayed again, nothing was asked of
        // the account and this was already told.
        if (!keysRemoved && tally.IsEmpty && WasTold(ToldKeysStay))
            return new OwnKeyRetirementResult(MarkerWritten: false, Copy: null, Tone: OwnKeyRetirementTone.Caution);

        Note(tally, endpointsLeft, keysRemoved, givenUp);

        if (!keysRemoved)
            return SayOnce(ToldKeysStay,
                sentence: OwnKeyRetirementCopy.KeysStay(tally.Deleted.Count),
                tone: OwnKeyRetirementTone.Caution);

        // Copy is returned even if MarkRetired fails. A failed marker write means the next open
        // runs the teardown again.
        return new OwnKeyRetirementResult(
            MarkRetired(),
            Copy: OwnKeyRetirementCopy.Retired(tally.Deleted.Count, endpointsLeft, givenUp),
            Tone: OwnKeyRetirementTone.Account);
    }

    /// <summary>
    /// These three failures point at the key or the account rather than at the network.
    /// </summary>
    private static bool IsTheKey(RunPodFailure failure) =>
        failure is RunPodFailure.KeyRejected or RunPodFailure.KeyNotPermitted or RunPodFailure.NotFound;

    /// <summary>
    /// Whether a rented run may still be using a store, or whether the records
    /// could not be read. A run that has not reached a terminal state is given
    /// up on once it has been seen in enough launches and is older than the
    /// longest a job can live; a live volume that no given-up run had still
    /// counts as out.
    /// </summary>
    private OwnKeyPathRetirement.Wait WhatIsOut()
    {
        // Any unreadable record returns CouldNotRead at once, before the waits file is touched.
        var submitted = _journal.RentedSubmissions();
        if (submitted.Unreadable) return OwnKeyPathRetirement.Wait.CouldNotRead;

        var notEnded = new List<RentedSubmissionRecord>();
        foreach (var submission in submitted.Value)
        {
            var state = _journal.StateOf(submission.Id);
            if (state.Unreadable) return OwnKeyPathRetirement.Wait.CouldNotRead;
            // A submission with no journalled state counts as not ended, just like one in a
            // non-terminal state.
            if (state.Value is not { } journalled || !journalled.State.IsTerminal()) notEnded.Add(submission);
        }

        // Counts include this call, because CountThisLaunch appends before it reads.
        var countedThisLaunch = CountThisLaunch(notEnded);
        var now = _clock.GetUtcNow();
        var givenUp = new List<OwnKeyRunGivenUp>();
        var out_ = false;
        foreach (var submission in notEnded)
        {
            // Both conditions must hold. For example, a run seen in 3 launches but submitted less
            // than GiveUpAfter ago stays out, and so does one past that age seen in only 2
            // launches.
            if (countedThisLaunch.GetValueOrDefault(submission.Id) >= LaunchesBeforeGivingUp
                && now - submission.SubmittedUtc >= GiveUpAfter)
            {
                givenUp.Add(new OwnKeyRunGivenUp(submission.Id, submission.Kind, submission.SubmittedUtc,
                    RentedRunStore.TryRead(submission.Parameters, out var store) ? store.VolumeId : null));
            }
            else
            {
                out_ = true;
            }
        }

        var volumes = _ownership.LiveVolumeIds();
        if (volumes.Unreadable) return OwnKeyPathRetirement.Wait.CouldNotRead;
        var givenUpStores = givenUp.Select(run => run.StoreVolumeId).OfType<string>().ToHashSet(StringComparer.Ordinal);
        // A live volume that no given-up run had keeps the run counted as out, even when no
        // submission is left unended. For example, live volumes {a, b} against given-up stores {a}
        // make Out true.
        out_ |= volumes.Value.Any(volumeId => !givenUpStores.Contains(volumeId));

        return new OwnKeyPathRetirement.Wait(Unreadable: false, Out: out_, GivenUp: givenUp);
    }

    /// <summary>
    /// Appends the runs that have not ended to the waits file and counts in how
    /// many launches each has been seen. A file that cannot be read or written
    /// counts none.
    /// </summary>
    private Dictionary<JobId, int> CountThisLaunch(List<RentedSubmissionRecord> notEnded)
    {
        var countedThisLaunch = new Dictionary<JobId, int>();
        // With nothing unended, the waits file is neither created nor grown.
        if (notEnded.Count == 0) return countedThisLaunch;

        try
        {
            var waitsPath = WaitsPath;
            Directory.CreateDirectory(Path.GetDirectoryName(waitsPath)!);
            // Each call appends one line per unended run. The count is the number of matching
            // lines, so on the third call a run that stayed unended reads 3.
            File.AppendAllLines(waitsPath, notEnded.Select(submission => submission.Id.ToString()));
            // Distinct keeps ToDictionary from throwing on a repeated id. Lines for runs that have
            // since ended are ignored when counting.
            var current = notEnded.Select(submission => submission.Id).Distinct()
                .ToDictionary(id => id.ToString(), StringComparer.Ordinal);
            foreach (var id in File.ReadAllLines(waitsPath))
                if (current.TryGetValue(id.Trim(), out var job))
                    countedThisLaunch[job] = countedThisLaunch.GetValueOrDefault(job) + 1;
        }
        catch (IOException) { countedThisLaunch.Clear(); }
        catch (UnauthorizedAccessException) { countedThisLaunch.Clear(); }

        return countedThisLaunch;
    }

    /// <summary>
    /// Used when the account cannot be reached with the key. The stores are left alone, but the key
    /// files are still removed, and the marker is written when that succeeds.
    /// </summary>
    private OwnKeyRetirementResult CannotReach()
    {
        bool keysRemoved = RemoveKeys();
        bool toldOfKeysStay = WasTold(ToldKeysStay);

        if (!keysRemoved)
        {
            // Either earlier notice about keys staying is enough to stay silent. No journal note
            // is added then either.
            if (toldOfKeysStay || WasTold(ToldCannotReachKeysStay))
                return new OwnKeyRetirementResult(MarkerWritten: false, Copy: null, Tone: OwnKeyRetirementTone.Caution);

            Note(new Tally(), System.Array.Empty<OwnKeyEndpointLeft>(), keysRemoved: false, givenUp: null);
            return SayOnce(ToldCannotReachKeysStay,
                sentence: "Calletec cannot reach your RunPod account, so the stores it made there were not deleted. A RunPod " +
                          "key file on this computer could not be removed, and Calletec will try again each time it opens. " +
                          "You can delete the stores, and your RunPod key, in the RunPod console.",
                tone: OwnKeyRetirementTone.Caution);
        }

        // When the keys staying was already told, the notice is only about the
        // files having come off now.
        Note(new Tally(), System.Array.Empty<OwnKeyEndpointLeft>(), keysRemoved: true, givenUp: null);
        // MarkRetired clears the told file along with writing the marker, so the choice of wording
        // must be made from the flag read before it.
        return new OwnKeyRetirementResult(
            MarkRetired(),
            toldOfKeysStay
                ? "The RunPod key files left on this computer are now removed. Your RunPod key still works, " +
                  "so delete it in the RunPod console."
                : "Calletec cannot reach your RunPod account, so the stores it made there were not deleted. No RunPod " +
                  "key is left on this computer. You can delete the stores, and your RunPod key, in the RunPod console.",
            Tone: OwnKeyRetirementTone.Caution);
    }

    private async Task<bool> TryDeleteUnlessLeftAsync(
        RentedRunStore store,
        HashSet<string> left,
        Tally tally,
        CancellationToken cancellationToken) =>
        left.Contains(store.VolumeId) || await TryDeleteAsync(store, tally, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Whether the account answered; a refusal is put on the tally with its reason.
    /// </summary>
    private async Task<bool> TryDeleteAsync(
        RentedRunStore store,
        Tally tally,
        CancellationToken cancellationToken)
    {
        // Recorded before the call, so a store whose delete throws still counts as asked and the
        // sweep does not ask about it again.
        tally.Asking(store.VolumeId);
        try
        {
            (await _stores.DeleteAsync(store, cancellationToken).ConfigureAwait(false) ? tally.Deleted : tally.AlreadyGone)
                .Add(store.VolumeId);
            return true;
        }
        catch (RunPodException ex)
        {
            // Only the first refusal's reason is kept by the tally, and it feeds the
            // CouldNotDelete copy.
            tally.Refused(store.VolumeId, RunPodFault.WithoutWire(ex.Message).Trim());
            return false;
        }
        catch (HttpRequestException)
        {
            tally.Refused(store.VolumeId, "RunPod could not be reached");
            return false;
        }
    }

    private async Task<IReadOnlyList<OwnKeyEndpointLeft>?> EndpointsLeftAsync(CancellationToken cancellationToken)
    {
        // Without a factory, the endpoint check reports nothing left, which lets the keys be
        // removed.
        if (_control == null) return Array.Empty<OwnKeyEndpointLeft>();

        // The control is built from the provisioning key, which RetireOnceAsync has already
        // required to be present.
        var control = _control(_keys.GetRunPod(ProviderKeyKind.Provisioning));
        try
        {
            var all = await control.ListEndpointsAsync(cancellationToken).ConfigureAwait(false);
            // Endpoints are grouped by name, and the flag is true only if every endpoint of that
            // name has a worker Max of 0. For example, two rendering endpoints with Max 0 and Max
            // 2 give one entry marked false.
            return all
                .Where(endpoint => endpoint.Name is "calletec-training" or "calletec-rendering")
                .GroupBy(endpoint => endpoint.Name, StringComparer.Ordinal)
                .Select(named => new OwnKeyEndpointLeft(named.Key, named.All(endpoint =>
                    endpoint.Workers is { Max: 0 })))
                .OrderBy(endpoint => endpoint.Name, StringComparer.Ordinal)
                .ToList();
        }
        catch (RunPodException)
        {
            return null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        finally
        {
            (control as IDisposable)?.Dispose();
        }
    }

    private void Note(
        Tally tally,
        IReadOnlyList<OwnKeyEndpointLeft>? endpoints,
        bool keysRemoved,
        IReadOnlyList<OwnKeyRunGivenUp>? givenUp)
    {
        // The entry is written with a default job id, because it records the retirement rather
        // than any one job.
        _journal.Append(JobJournalEntry.Noted(
            default,
            OwnKeyRetirementCopy.JournalNote(
                tally.Deleted, tally.AlreadyGone, tally.NotDeleted,
                endpoints?.Select(endpoint => endpoint.Name).ToArray(), keysRemoved, givenUp),
            _clock.GetUtcNow()));
    }

    /// <summary>
    /// Removes every key file, and says whether none is left on this computer
    /// afterwards.
    /// </summary>
    private bool RemoveKeys()
    {
        foreach (var kind in Enum.GetValues<ProviderKeyKind>())
            _keys.Remove(kind);

        // Success means every kind reads Absent. A file left in any other state after Remove
        // counts as keys staying.
        return Enum.GetValues<ProviderKeyKind>()
            .All(kind => _keys.ReadState(kind) == ProviderKeyReadState.Absent);
    }

    /// <summary>
    /// Writes the marker, and returns whether the write succeeded. What was told
    /// is forgotten along with it.
    /// </summary>
    private bool MarkRetired()
    {
        try
        {
            var messagePath = MarkerPath;
            Directory.CreateDirectory(Path.GetDirectoryName(messagePath)!);
            File.WriteAllText(messagePath, "retired\n");
            // The told and waits files are forgotten only after the marker write succeeds, so
            // notices are not repeated while retirement is still pending.
            ForgetWhatWasTold();
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Clears the told and waits files once the marker is written. A file that
    /// cannot be removed is left as it is.
    /// </summary>
    private void ForgetWhatWasTold()
    {
        foreach (var path in new[] { ToldPath, WaitsPath })
        {
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private bool WasTold(string told)
    {
        // A told file that cannot be read answers false, so callers may show a notice again rather
        // than lose it.
        try { return File.Exists(ToldPath) && File.ReadAllLines(ToldPath).Contains(told, StringComparer.Ordinal); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Gives a notice the first time it is due and records that it was told;
    /// later the same notice comes back without copy. A told file that cannot be
    /// read or written does not hold the notice back.
    /// </summary>
    private OwnKeyRetirementResult SayOnce(string told, string sentence, OwnKeyRetirementTone tone)
    {
        var path = ToldPath;
        try
        {
            // The file is read before the append, so the same token is written at most once while
            // the file stays readable.
            if (File.Exists(path) && File.ReadAllLines(path).Contains(told, StringComparer.Ordinal))
                return new OwnKeyRetirementResult(MarkerWritten: false, Copy: null, Tone: tone);

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllLines(path, new[] { told });
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        // When the told file cannot be read or written, the notice is returned anyway, and it may
        // then show again on later opens.
        return new OwnKeyRetirementResult(MarkerWritten: false, Copy: sentence, Tone: tone);
    }

    /// <summary>
    /// Whether the records could be read, whether a run may still be out, and
    /// the runs given up on with the store each had rented. "CouldNotRead"
    /// counts as out, so nothing is deleted.
    /// </summary>
    private readonly record struct Wait(bool Unreadable, bool Out, IReadOnlyList<OwnKeyRunGivenUp> GivenUp)
    {
        /// <summary>
        /// Out is true here as well, so a caller that checked only Out would still leave everything
        /// in place.
        /// </summary>
        public static OwnKeyPathRetirement.Wait CouldNotRead { get; } =
            new(Unreadable: true, Out: true, GivenUp: Array.Empty<OwnKeyRunGivenUp>());
    }

    /// <summary>
    /// What this open asked of the account, and what came of it. A store asked
    /// about ends up deleted, already gone, or not deleted, with the first reason
    /// for a refusal kept.
    /// </summary>
    private sealed class Tally
    {
        /// <summary>
        /// Holds every volume id asked about this open, including refused ones. IsEmpty therefore
        /// means no delete request was made, not that none succeeded.
        /// </summary>
        private readonly HashSet<string> _asked = new(StringComparer.Ordinal);

        public List<string> Deleted { get; } = new();
        public List<string> AlreadyGone { get; } = new();
        public List<string> NotDeleted { get; } = new();
        public string? FirstWhy { get; private set; }

        public bool IsEmpty => _asked.Count == 0;

        public bool Asked(string volumeId) => _asked.Contains(volumeId);

        public void Asking(string volumeId) => _asked.Add(volumeId);

        public void Refused(string volumeId, string why)
        {
            NotDeleted.Add(volumeId);
            // The first reason wins; later refusals only add their volume ids to NotDeleted.
            FirstWhy ??= why;
        }
    }
}
