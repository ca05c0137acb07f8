/*
 * Follows cloud training jobs from submission or journal recovery through to an outcome. Watch
 * registers a job under a lock, takes one run hold and starts a background loop. The loop polls
 * the job, downloads the result once when the Worker awaits delivery, confirms completion, and
 * maps the final state to a CalletecCloudTrainOutcome. On success it finds the checkpoint and the
 * owning project folder and lists the model in the training record. Each watch ends in a fixed
 * order: Ending while the hold is still held, then removal, hold release, completion of Ended, and
 * finally Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Sections.Library;
using Calletec.Core.Cloud;
using Calletec.Core.Project;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// How one Calletec Cloud training ended.
/// </summary>
/// <param name="End">What became of the job.</param>
/// <param name="TerminalReason">The Worker's reason, when the job failed on its own ground.</param>
public sealed record CalletecCloudTrainOutcome(CalletecCloudTrainEnd End, string? TerminalReason = null);

/// <summary>
/// The moment before a finished training's outcome reaches anything that shows
/// it.
/// </summary>
public sealed class CalletecCloudTrainEndingEventArgs : EventArgs
{
    public CalletecCloudTrainEndingEventArgs(CalletecCloudTrainWatch watch, CalletecCloudTrainOutcome outcome)
    {
        Watch = watch;
        Outcome = outcome;
    }

    /// <summary>The watch that is ending, still held.</summary>
    public CalletecCloudTrainWatch Watch { get; }

    /// <summary>What became of the job.</summary>
    public CalletecCloudTrainOutcome Outcome { get; }
}

/// <summary>
/// One Calletec Cloud training being followed.
/// </summary>
public sealed class CalletecCloudTrainWatch : IDisposable
{
    /// <summary>
    /// Completed only through TrySetResult in End; later attempts are ignored, so Ended keeps the
    /// first outcome.
    /// </summary>
    private readonly TaskCompletionSource<CalletecCloudTrainOutcome> _ended = new();
    /// <summary>
    /// Cancelled by Stop, and its token is what the poll's delays and Worker calls observe. It is
    /// disposed when the watch ends.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// The registry builds this before checking for an existing watch of the same job; a duplicate
    /// is disposed unused.
    /// </summary>
    internal CalletecCloudTrainWatch(CalletecCloudJournalEntry entry, string likenessId, bool startedHere, string? state,
        string? terminalReason, string? trigger, string? descriptor)
    {
        Entry = entry;
        LikenessId = likenessId;
        StartedHere = startedHere;
        State = state;
        TerminalReason = terminalReason;
        // The request fields kept for the record when the job was submitted here.
        Trigger = trigger;
        Descriptor = descriptor;
    }

    /// <summary>The journal entry restored when the job was submitted.</summary>
    public CalletecCloudJournalEntry Entry { get; }

    /// <summary>The job the poll asks about.</summary>
    public string JobId => Entry.JobId;

    /// <summary>The likeness the job belongs to.</summary>
    public string LikenessId { get; }

    /// <summary>
    /// Submitted by this run, not recovered — the trigger and descriptor the
    /// recorded likeness may speak only apply then.
    /// </summary>
    public bool StartedHere { get; }

    /// <summary>Recorded while the job was stopping.</summary>
    public bool Pressed { get; internal set; }

    /// <summary>
    /// The job's state at the last answer — <c>null</c> until the first.
    /// </summary>
    public string? State { get; private set; }

    /// <summary>
    /// The instant the answer held the state through.
    /// </summary>
    public long? HeldUntilMs { get; private set; }

    /// <summary>The GPU busy share of the last sample, or <c>null</c>.</summary>
    public double? GpuUtilPercent { get; private set; }

    /// <summary>The instant of the last progress read, or <c>null</c>.</summary>
    public long? ProgressAtMs { get; private set; }

    /// <summary>Whether the poll has ended this job's way.</summary>
    public bool HasEnded => _ended.Task.IsCompleted;

    /// <summary>The eventual outcome — completes exactly once.</summary>
    public Task<CalletecCloudTrainOutcome> Ended => _ended.Task;

    /// <summary>The Worker's reason for a fail, kept across answers.</summary>
    internal string? TerminalReason { get; private set; }

    internal string? Trigger { get; }

    internal string? Descriptor { get; }

    internal CancellationToken StopToken => _stop.Token;

    /// <summary>
    /// Ends following this job and stops it running on its starter.
    /// </summary>
    public void Stop()
    {
        // End disposes the source, and HasEnded being true by then keeps Stop from touching it.
        if (!HasEnded)
            _stop.Cancel();
    }

    internal void Took(CalletecCloudJobStartResult read)
    {
        // A read without a state or reason keeps the earlier one, while the hold instant, GPU
        // share and progress instant are replaced even by null.
        State = read.State ?? State;
        TerminalReason = read.TerminalReason ?? TerminalReason;
        HeldUntilMs = read.HeldUntilMs;
        GpuUtilPercent = read.GpuUtilPercent;
        ProgressAtMs = read.ProgressAtMs;
    }

    public void Dispose() => _stop.Dispose();

    internal void End(CalletecCloudTrainOutcome outcome)
    {
        // The result is set before disposing, and a second End leaves the first outcome in place.
        _ended.TrySetResult(outcome);
        Dispose();
    }
}

/// <summary>
/// The trainings Calletec Cloud is following, across the screens that
/// show them and across the closing of one.
/// </summary>
/// <remarks>
/// <para>
/// This registry owns each job's poll and its in-flight hold, so a training
/// is followed whether or not any screen is showing it.
/// </para>
/// <para>
/// A watch belongs to the registry from the moment it is created, and records
/// there on every Worker answer whether or not any screen is watching.
/// Finishing one is recorded the moment it finishes, because the Worker
/// answers a finished job exactly once.
/// </para>
/// </remarks>
public sealed class CalletecCloudTrainings
{
    private readonly ICalletecCloudJobPoll _poll;
    /// <summary>
    /// Resolved on each use and may yield null, in which case nothing is read from the journal or
    /// cleared in it.
    /// </summary>
    private readonly Func<ICalletecCloudJobJournal?> _journal;
    private readonly TimeProvider _clock;
    private readonly Func<TimeSpan> _pollInterval;
    /// <summary>
    /// The number of consecutive null reads allowed before a job is given up as unanswered; any
    /// real answer resets the count.
    /// </summary>
    private readonly int _unansweredLimit;
    /// <summary>
    /// Checked before and after each poll delay; true ends the watch as Closed and leaves the
    /// journal untouched.
    /// </summary>
    private readonly Func<bool> _closed;
    /// <summary>
    /// When this is null, no run hold is taken and Holds reports zero.
    /// </summary>
    private readonly IRunInFlight? _holds;

    private readonly ILikenessTrainingRecord? _record;
    private readonly ILikenessIdentityStore? _identities;
    /// <summary>
    /// Supplies a poll destination for entries recorded without one.
    /// </summary>
    private readonly Func<CalletecCloudJournalEntry, string?>? _destinationFor;

    /// <summary>
    /// Guarded by _gate; outside callers only ever get copies.
    /// </summary>
    private readonly List<CalletecCloudTrainWatch> _watching = new();
    private readonly Lock _gate = new();

    public CalletecCloudTrainings(
        ICalletecCloudJobPoll poll, Func<ICalletecCloudJobJournal?> journal, TimeProvider clock,
        Func<TimeSpan> pollInterval, int unansweredLimit, Func<bool> closed,
        IRunInFlight? holds = null, ILikenessTrainingRecord? record = null,
        ILikenessIdentityStore? identities = null, Func<CalletecCloudJournalEntry, string?>? destinationFor = null)
    {
        ArgumentNullException.ThrowIfNull(poll);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(pollInterval);
        ArgumentNullException.ThrowIfNull(closed);

        _poll = poll;
        _journal = journal;
        _clock = clock;
        _pollInterval = pollInterval;
        _unansweredLimit = unansweredLimit;
        _closed = closed;
        _holds = holds;
        _record = record;
        _identities = identities;
        _destinationFor = destinationFor;
    }

    /// <summary>The set of watched jobs changed.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// A Worker answer was read for a job.
    /// </summary>
    public event EventHandler<CalletecCloudTrainWatch>? Read;

    /// <summary>
    /// A watch is about to end — once per watch, before its view hears the
    /// outcome, while its run is still held.
    /// </summary>
    public event EventHandler<CalletecCloudTrainEndingEventArgs>? Ending;

    /// <summary>The jobs being followed, oldest first.</summary>
    public IReadOnlyList<CalletecCloudTrainWatch> Watching
    {
        get
        {
            // Returns a snapshot, so callers may enumerate it while watches come and go.
            using (_gate.EnterScope())
                return [.. _watching];
        }
    }

    /// <summary>
    /// The in-flight holds the open watches hold — one each. That must equal
    /// <see cref="Watching"/>'s count: a watch holds from the moment it is
    /// recorded until its answer ends it.
    /// </summary>
    public int Holds
    {
        get
        {
            // This is derived from the watch count, since Watch takes one hold per watch it adds
            // and RunAsync releases it when it removes the watch.
            using (_gate.EnterScope())
                return _holds is null ? 0 : _watching.Count;
        }
    }

    /// <summary>Open watches the run-state hold covers.</summary>
    public bool HoldsTheRunState
    {
        get
        {
            using (_gate.EnterScope())
                return _holds is not null && _watching.Count > 0;
        }
    }

    /// <summary>The watch following *jobId*, or <c>null</c>.</summary>
    public CalletecCloudTrainWatch? Of(string jobId)
    {
        // Job ids match exactly, case-sensitively.
        using (_gate.EnterScope())
            return _watching.FirstOrDefault(watch => string.Equals(watch.JobId, jobId, StringComparison.Ordinal));
    }

    /// <summary>
    /// The likeness a journal record belongs to, among the known likenesses.
    /// </summary>
    public string LikenessOf(CalletecCloudJournalEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The entry is matched against the names index plus the current likeness; see
        // KnownLikenessIds.
        return entry.LikenessIdOf(KnownLikenessIds(_identities));
    }

    /// <summary>
    /// Records every journalled Worker training pipeline nothing watches.
    /// </summary>
    /// <param name="skip">
    /// Entries not to record.
    /// </param>
    public void WatchTheJournal(Func<CalletecCloudJournalEntry, bool>? skip = null)
    {
        // A missing journal yields no entries, so the call then does nothing.
        foreach (CalletecCloudJournalEntry entry in _journal()?.InFlight ?? Array.Empty<CalletecCloudJournalEntry>())
        {
            // Only train-pipeline entries are followed. The Of check skips jobs already watched,
            // and Watch itself would return the existing watch anyway.
            if (string.Equals(entry.Kind, "train-pipeline", StringComparison.Ordinal)
                && Of(entry.JobId) is null
                && (skip is null || !skip(entry)))
            {
                // A recovered job starts with no state, so its first read happens at once.
                // startedHere being false keeps submission trigger and descriptor words out of its
                // record.
                Watch(entry, state: null, terminalReason: null, startedHere: false);
            }
        }
    }

    /// <summary>
    /// Records a job and starts watching it. Re-watching a job already watched
    /// returns the existing watch — there stays one poll per job.
    /// </summary>
    public CalletecCloudTrainWatch Watch(CalletecCloudJournalEntry entry, string? state, string? terminalReason,
        bool startedHere, string? trigger = null, string? descriptor = null)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // The poll's destination when the entry did not say.
        if (entry.Destination is null)
        {
            // An empty destination from the resolver is ignored. The entry then keeps a null
            // destination, and a delivery-awaiting answer will end the job as DeliveryFailed.
            string? destination = _destinationFor?.Invoke(entry);
            if (destination is { Length: > 0 })
                entry = entry with { Destination = destination };
        }

        // The watch and its likeness id are built outside the lock, and the duplicate check
        // happens inside it.
        CalletecCloudTrainWatch watch = new(entry, LikenessOf(entry), startedHere, state, terminalReason, trigger, descriptor);
        IDisposable? hold;
        using (_gate.EnterScope())
        {
            CalletecCloudTrainWatch? existing =
                _watching.FirstOrDefault(watching => string.Equals(watching.JobId, entry.JobId, StringComparison.Ordinal));
            // A job already followed keeps its single poll and hold; the spare watch is disposed
            // and no Changed is raised.
            if (existing is not null)
            {
                watch.Dispose();
                return existing;
            }
            _watching.Add(watch);
        }

        // One hold per open watch, for as long as the watch is open.
        hold = _holds?.Hold();
        // Changed fires before the poll starts, so listeners already find the new watch in
        // Watching.
        Changed?.Invoke(this, EventArgs.Empty);
        // The task is not awaited; RunAsync catches the loop's failures itself and always ends the
        // watch with an outcome.
        _ = RunAsync(watch, hold);
        return watch;
    }

    /// <summary>
    /// The likeness ids the starter knows — the app's names index, plus the
    /// current likeness, which may not have a name.
    /// </summary>
    internal static List<string> KnownLikenessIds(ILikenessIdentityStore? identities)
    {
        // Without a store the list is empty, and entries are matched against nothing.
        List<string> known = new();
        if (identities is null)
            return known;

        known.AddRange(identities.Names.Keys);
        LikenessIdentity? current = identities.Current;
        // The current likeness is added only when its id is not already there, compared
        // case-insensitively.
        if (current is not null && !known.Contains(current.Id, StringComparer.OrdinalIgnoreCase))
            known.Add(current.Id);

        return known;
    }

    // ---- the poll ------------------------------------------------------

    private async Task RunAsync(CalletecCloudTrainWatch watch, IDisposable? hold)
    {
        CalletecCloudTrainOutcome outcome;
        try
        {
            // ConfigureAwait(true) resumes on the captured context when there is one, so Ending
            // and Changed are raised there too.
            outcome = await WatchAsync(watch).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // Any escaping failure, including a cancellation not caused by Stop, ends the watch as
            // Unanswered.
            outcome = new(CalletecCloudTrainEnd.Unanswered);
        }

        // Every listener still holding this watch asks after it before the
        // in-flight hold lets go.
        try { Ending?.Invoke(this, new(watch, outcome)); }
        catch (Exception) { }
        finally
        {
            // Removal, hold release and completion of Ended run even when an Ending listener
            // throws, and its exception is dropped. Code continuing from Ended therefore finds the
            // job no longer watched.
            using (_gate.EnterScope())
                _watching.Remove(watch);
            hold?.Dispose();
            watch.End(outcome);
        }
        // Changed fires after removal, so Watching and Holds already reflect it.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task<CalletecCloudTrainOutcome> WatchAsync(CalletecCloudTrainWatch watch)
    {
        string jobId = watch.JobId;
        string? destination = watch.Entry.Destination;
        // Starts from the state the watch was created with; a known state puts one interval before
        // the first read.
        string? state = watch.State;
        CancellationToken stop = watch.StopToken;
        // Counts consecutive polls that got no answer.
        int unanswered = 0;
        // The paths the first delivery wrote; a repeat answer downloads nothing.
        IReadOnlyList<string>? delivered = null;

        bool readNow = state is null; // ← true before the first read; false afterwards
        try
        {
            // Example with a limit of 3: null, null, then an answer resets the count to 0. Three
            // nulls in a row end the loop, and a state that isn't terminal then yields Unanswered.
            // A limit of zero or less means no poll is made at all.
            while (!CalletecCloudJobStates.IsTerminal(state) && unanswered < _unansweredLimit)
            {
                if (_closed())
                    return new(CalletecCloudTrainEnd.Closed);

                // The delay runs on the injected clock and is cut short by Stop.
                if (!readNow)
                    await Task.Delay(_pollInterval(), _clock, stop).ConfigureAwait(true);
                readNow = false;

                // Checked again because the app may have closed during the delay.
                if (_closed())
                    return new(CalletecCloudTrainEnd.Closed);

                CalletecCloudJobStartResult? read = await _poll.TryReadAsync(jobId, stop).ConfigureAwait(true);
                // A delivery-awaiting answer is replaced by the completion call's answer, so the
                // state taken below is the one after completion.
                if (read?.AwaitingDelivery == true)
                {
                    // The result is downloaded to the destination once, before the
                    // Worker is told the job's delivery is complete.
                    if (delivered is null)
                    {
                        IReadOnlyList<string>? paths = null;
                        try
                        {
                            // With no destination nothing is downloaded, and the job ends as
                            // DeliveryFailed.
                            if (destination is not null)
                                paths = await _poll.TryDownloadResultAsync(
                                    jobId, NewLikenessViewModel.LikenessHandle(read.ResultHandle), destination, stop).ConfigureAwait(true);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            // Download failures other than cancellation count as no delivery,
                            // while a Stop still reaches the cancel handler below.
                            paths = null;
                        }

                        // No delivered path is no result on disk, so the
                        // completion is never sent for it.
                        if (paths is not { Count: > 0 })
                            return new(CalletecCloudTrainEnd.DeliveryFailed);

                        // Kept so that a repeat delivery-awaiting answer goes straight to
                        // TryCompleteAsync without downloading again; the record step also uses
                        // it.
                        delivered = paths;
                    }

                    read = await _poll.TryCompleteAsync(jobId, stop).ConfigureAwait(true);
                }
                // A null read, whether from the poll or from the completion call, counts toward
                // the limit.
                unanswered = read is null ? unanswered + 1 : 0;
                // An answer without a state keeps the last known one.
                state = read?.State ?? state;
                if (read is not null)
                {
                    // Read listeners see the watch already updated with this answer.
                    watch.Took(read);
                    Read?.Invoke(this, watch);
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // A stop asks the Worker to cancel the job; only a confirmed cancel
            // clears the journal.
            bool ended = await _poll.TryCancelAsync(jobId, CancellationToken.None).ConfigureAwait(true);
            // The cancel call runs with CancellationToken.None because the stop token is already
            // cancelled. An unconfirmed cancel keeps the journal entry and ends as Unknown.
            if (ended)
                _journal()?.Clear(jobId);
            return new(ended ? CalletecCloudTrainEnd.Cancelled : CalletecCloudTrainEnd.Unknown);
        }

        // Reached when the unanswered limit ran out; the journal entry stays.
        if (!CalletecCloudJobStates.IsTerminal(state))
            return new(CalletecCloudTrainEnd.Unanswered);

        string? terminalReason = watch.TerminalReason;
        // Terminal states map as follows: succeeded records the model; failed with
        // held_past_ceiling and other failures carry the reason; unknown stays Unknown; and any
        // other terminal state ends as Cancelled.
        if (string.Equals(state, "succeeded", StringComparison.Ordinal))
        {
            bool recorded;
            try
            {
                recorded = await RecordTrainedLikenessAsync(watch, destination, delivered).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A recording failure leaves the journal entry in place and reports NotListed.
                return new(CalletecCloudTrainEnd.NotListed);
            }

            // The journal is cleared only once the result has been recorded.
            _journal()?.Clear(jobId);
            // recorded being false means no single checkpoint was found, so what came back is not
            // a likeness, yet the journal is cleared all the same.
            return new(recorded ? CalletecCloudTrainEnd.Finished : CalletecCloudTrainEnd.NotALikeness);
        }

        // For every terminal state other than success, the journal is cleared before the outcome
        // is chosen.
        _journal()?.Clear(jobId);
        if (string.Equals(state, "failed", StringComparison.Ordinal)
            && string.Equals(terminalReason, "held_past_ceiling", StringComparison.Ordinal))
        {
            return new(CalletecCloudTrainEnd.HeldPastCeiling, terminalReason);
        }

        // terminalReason is the last non-null reason any answer carried, as kept by Took.
        return (state == "failed" ? new CalletecCloudTrainOutcome(CalletecCloudTrainEnd.Failed, terminalReason)
             : state == "unknown" ? new(CalletecCloudTrainEnd.Unknown)
             : new(CalletecCloudTrainEnd.Cancelled));
    }

    /// <summary>
    /// Lists a Worker delivery in the likeness's model history.
    /// </summary>
    private async Task<bool> RecordTrainedLikenessAsync(
        CalletecCloudTrainWatch watch, string? destination, IReadOnlyList<string>? delivered)
    {
        // With no record to write to, or no destination to look in, success is reported as listed.
        if (_record is null || destination is null)
            return true;

        string? checkpoint = Checkpoint(watch.JobId, destination, delivered);
        if (checkpoint is null)
            return false;

        // The model is recorded for the project folder that owns it and for the
        // destination, when the two differ.
        (string? owner, LikenessProject? project) = await ProjectAsync(destination).ConfigureAwait(true);
        // Example: a destination of out with an owner of projects/portrait-ab12 records both
        // folders; an owner equal to the destination, ignoring case, records just one.
        string[] folders = owner is null || StringComparer.OrdinalIgnoreCase.Equals(owner, destination)
            ? [destination]
            : [owner, destination];

        // The project's own name first, then the app's saved name for the
        // project's id, then for the likeness the job was submitted for.
        string? name = Present(project?.Name)
            ?? (Present(project?.Id) is { } belongsTo ? _identities?.NameOf(belongsTo) : null)
            ?? (watch.LikenessId is not { } submittedFor ? null : _identities?.NameOf(submittedFor));

        // The project's own fields first, the submission's words only where the
        // project had none and the job was submitted here.
        string? trigger = Present(project?.Trigger) ?? (watch.StartedHere ? watch.Trigger : null);
        string? descriptor = Present(project?.SubjectDescriptor) ?? (watch.StartedHere ? watch.Descriptor : null);

        // The base model and recipe keys come only from the project, and blank values pass as
        // null.
        _record.RecordTrained(name, checkpoint, trigger, folders, descriptor,
            baseModelKey: Present(project?.BaseModelKey),
            recipeKey: Present(project?.ModelRecipeKey));
        return true;
    }

    // The checkpoint a delivery wrote: the single delivered path, else the job's
    // own file in the destination, the .safetensors one first. A delivery that
    // pooled several results is no single checkpoint.
    private static string? Checkpoint(string jobId, string destination, IReadOnlyList<string>? delivered)
    {
        const string modelExtension = ".safetensors";
        // Several delivered paths give no checkpoint, so a succeeded job then ends as NotALikeness.
        if (delivered is { Count: > 1 })
            return null;

        // A single empty path falls through to the directory scan, as does having no delivered
        // list at all.
        if (delivered is { Count: 1 } && delivered[0] is { Length: > 0 } onlyPath)
            return onlyPath;

        string stem = "calletec-cloud-" + jobId;
        string[] tail;
        try
        {
            // The wildcard is narrowed to names whose stem, with only the last extension removed,
            // equals calletec-cloud- plus the job id; a name with two extensions after the stem is
            // dropped.
            tail = Directory.GetFiles(destination, stem + ".*")
                .Where(path => string.Equals(Path.GetFileNameWithoutExtension(path), stem, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
        catch (Exception fileFailure) when (fileFailure is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A missing or unreadable destination gives no checkpoint.
            return null;
        }

        string? boldPath = tail.FirstOrDefault(path => path.EndsWith(modelExtension, StringComparison.OrdinalIgnoreCase));
        // Example: stem.safetensors beside stem.json picks the .safetensors file, a lone stem.ckpt
        // is taken, and stem.ckpt beside stem.json gives null.
        if (boldPath is null) { if (tail.Length != 1) return null; boldPath = tail[0]; }
        return boldPath;
    }

    private static async Task<(string? Folder, LikenessProject? Project)> ProjectAsync(string destination)
    {
        // The destination's own document is read at the path as given.
        LikenessProject? document = await DocumentAsync(destination).ConfigureAwait(true);
        if (document is not null)
            return (destination, document);

        // Last resort — a `family-id` project folder: the leaf alone is a short
        // id and names no project, so the parent is searched for the
        // family-suffixed folder that carries exactly that id.
        string leaf = Path.GetFileName(destination.TrimEnd('/', Path.DirectorySeparatorChar));
        // Trailing separators are trimmed so a path ending in a slash still has a leaf and a
        // parent. Example: projects/ab12/ gives the leaf ab12 and the parent projects. Folders
        // such as projects/portrait-ab12 are then tried in order until one's document Id equals
        // ab12, ignoring case.
        string? parent = Path.GetDirectoryName(destination.TrimEnd('/', Path.DirectorySeparatorChar));
        // A root or empty path has no leaf or parent to search.
        if (leaf.Length == 0 || parent is null)
            return (null, null);

        string[] siblings;
        try
        {
            siblings = Directory.GetDirectories(parent, "*-" + leaf);
        }
        catch (Exception fileFailure) when (fileFailure is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return (null, null);
        }

        foreach (string folder in siblings)
        {
            document = await DocumentAsync(folder).ConfigureAwait(true);
            if (document is not null && string.Equals(document.Id, leaf, StringComparison.OrdinalIgnoreCase))
                return (folder, document);
        }

        return (null, null);
    }

    private static async Task<LikenessProject?> DocumentAsync(string folder)
    {
        try
        {
            // Reads project.calletec.json in the folder. The listed read and parse failures give
            // null, so such a folder counts as having no project.
            return LikenessProject.FromJson(
                await File.ReadAllTextAsync(Path.Combine(folder, "project.calletec.json")).ConfigureAwait(true));
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Blank or whitespace-only values count as absent, which lets the ?? chains fall through to
    /// the next source.
    /// </summary>
    internal static string? Present(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
