/*
 * Keeps one Slot per feature, keyed by its settings name, and turns switch moves, pauses, resumes
 * and go-aheads into downloads. Each public action changes slot flags under one lock and then
 * calls Start. Start asks DownloadGate about free space and the connection, then refuses (turning
 * the switch off and saving that), records a question and arms a retry timer, or launches RunAsync
 * with a new CancellationTokenSource. RunAsync feeds progress into the slot and settles failure or
 * cancellation, restarting if a start was parked meanwhile. ViewOf derives a FeatureView from the
 * flags in a fixed priority. Every change ends in Publish, which posts Changed through the
 * dispatcher.
 */
using DradeDor.Navigation;
using Calletec.Infrastructure.Models;

namespace DradeDor.Sections.Settings;

/// <summary>
/// What one feature's files are doing right now — the same view every feature's toggle draws
/// from on its place in Settings.
/// </summary>
public sealed record FeatureView(
    string Feature,
    bool On,
    FeatureState State,
    double Percent = 0,
    long TotalBytes = 0,
    long StillToDownload = 0,
    DownloadGateVerdict? Gate = null,
    bool NotSaved = false);

/// <summary>
/// The files each feature's switch answers for, and the downloads those switches turn on and
/// off.
/// </summary>
/// <remarks>
/// The gate decides whether a download goes now, waits for an answer, or is refused because it
/// does not fit. This runs the downloads and owns what a switch's turn-on changes: the download,
/// or the refusal the screen shows in its place. The screen draws what this says, so it thinks
/// nothing and loses no bytes when the user opens and closes Settings.
/// </remarks>
public sealed class FeatureDownloads : IDisposable
{
    /// <summary>
    /// Ordinal keys; Add in the constructor throws if two files objects report the same feature.
    /// </summary>
    private readonly Dictionary<string, Slot> _slots = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards every Slot field and _disposed. File sizes, the gate and the store are called outside
    /// it.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// When null, Remember writes nothing and NotSaved stays false.
    /// </summary>
    private readonly ISettingsStore? _store;
    private readonly IFreeSpaceProbe _freeSpace;
    private readonly IMeteredConnection _metered;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Used only to arm the LookAgain retry timers.
    /// </summary>
    private readonly TimeProvider _clock;
    /// <summary>
    /// Once set, Start, Publish and timer retries return early, though a running RunAsync still
    /// reaches its finally.
    /// </summary>
    private bool _disposed;

    /// <summary>Takes every feature's files, each with its switch where it was saved.</summary>
    /// <param name="files">Every feature the floor takes files for.</param>
    /// <param name="store">The saved choices. Null keeps every switch in memory only.</param>
    /// <param name="freeSpace">How much room there is where a download goes.</param>
    /// <param name="metered">How the OS classifies this machine's connection.</param>
    /// <param name="dispatcher">Where results reach the screen's thread — this runs in the floor's.</param>
    /// <param name="clock">Its timers. Defaults to the system clock.</param>
    public FeatureDownloads(
        IEnumerable<IFeatureFiles> files,
        ISettingsStore? store,
        IFreeSpaceProbe freeSpace,
        IMeteredConnection metered,
        IUiDispatcher dispatcher,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(freeSpace);
        ArgumentNullException.ThrowIfNull(metered);
        ArgumentNullException.ThrowIfNull(dispatcher);
        _store = store;
        _freeSpace = freeSpace;
        _metered = metered;
        _dispatcher = dispatcher;
        _clock = clock ?? TimeProvider.System;
        foreach (IFeatureFiles featureFiles in files)
        {
            // The switch is only loaded here; nothing starts downloading, so a saved-on feature
            // with missing files shows NotAllHere until an action calls Start.
            var slot = new Slot(featureFiles)
            {
                On = store is not null
                    ? store.IsFeatureOn(featureFiles.Feature)
                    : ISettingsStore.FeatureOnByDefault(featureFiles.Feature),
            };
            _slots.Add(featureFiles.Feature, slot);
            // Lets a change in DownloadingElsewhere reach the screen; Dispose removes this
            // handler.
            featureFiles.Changed += OnFilesChanged;
        }
    }

    /// <summary>Fires on the screen's thread when any feature's state changes.</summary>
    /// <remarks>
    /// Re-raised from the files, not subscribed by Settings alone, so the promise is measured by
    /// the same code as the screen and the naming rule holds there too.
    /// </remarks>
    public event EventHandler? Changed;

    /// <summary>Whether this floor knows a feature at all.</summary>
    /// <param name="feature">The feature's settings key.</param>
    public bool Has(string feature) => _slots.ContainsKey(feature);

    /// <summary>One feature's files.</summary>
    /// <param name="feature">The feature's settings key.</param>
    public IFeatureFiles FilesOf(string feature) => SlotOf(feature).Files;

    /// <summary>Whether one feature's switch is on.</summary>
    /// <param name="feature">The feature's settings key.</param>
    public bool IsOn(string feature)
    {
        lock (_gate)
            return SlotOf(feature).On;
    }

    /// <summary>The feature's latest download, settling included; completed when none has run.</summary>
    /// <param name="feature">The feature's settings key.</param>
    internal Task Settled(string feature)
    {
        // Replaced after each download launches, so awaiting it covers the download and its
        // settling in RunAsync's finally.
        lock (_gate)
            return SlotOf(feature).Run;
    }

    /// <summary>One feature's view right now.</summary>
    /// <param name="feature">The feature's settings key</param>
    /// <returns>What its switch says.</returns>
    public FeatureView ViewOf(string feature)
    {
        Slot slot = SlotOf(feature);
        long total = slot.Files.TotalBytes;
        // Sizes are read before taking the lock, so the view pairs these figures with the slot's
        // flags as they stand once the lock is held.
        long still = slot.Files.StillToDownload();
        lock (_gate)
            return ViewUnlocked(feature, slot, total, still) with { NotSaved = slot.NotSaved };
    }

    /// <summary>
    /// Order sets the state: off (NeedsSpace if a refusal is recorded), paused, downloading,
    /// failed, asking, ready, then another path's progress or NotAllHere. Paused must come before
    /// Download, because Pause sets Paused while the cancelled source stays in Download until
    /// RunAsync's finally clears it.
    /// </summary>
    private static FeatureView ViewUnlocked(string feature, Slot slot, long total, long still)
    {
        // Refused is set only when Start's gate says NeedsSpace, which also turns the switch off,
        // so off plus a refusal shows the space notice with the verdict as Gate.
        if (!slot.On)
            return slot.Refused is { } nothing
                ? new(feature, false, FeatureState.NeedsSpace, 0, total, still, Gate: nothing)
                : new(feature, false, FeatureState.Off, 0, total, still);
        if (slot.Paused)
            return new(feature, true, FeatureState.Paused, slot.Percent, total, still);
        if (slot.Download is not null)
            return new(feature, true, FeatureState.Downloading, slot.Percent, total, still);
        if (slot.Failed)
            return new(feature, true, FeatureState.DidNotFinish, 0, total, still);
        // A question whose files arrived in the meantime falls through to Ready.
        if (slot.Asking is { } asking && still > 0)
            return new(feature, true, FeatureState.AskBeforeDownload, 0, total, still, asking);
        if (still == 0)
            return new(feature, true, FeatureState.Ready, 100, total, 0);
        // Progress from elsewhere shows as Downloading, but with no local Download, Pause has
        // nothing to cancel and returns.
        return slot.Files.DownloadingElsewhere is { } percent
            ? new(feature, true, FeatureState.Downloading, percent, total, still)
            : new(feature, true, FeatureState.NotAllHere, 0, total, still);
    }

    /// <summary>
    /// Moves one feature's switch to where the user just put it.
    /// </summary>
    /// <param name="feature">The feature's settings key</param>
    /// <param name="on">Where it is now.</param>
    public void SetOn(string feature, bool on)
    {
        Slot slot = SlotOf(feature);
        lock (_gate)
        {
            // The same position is a no-op unless a refusal is showing. A refused switch is
            // already off, so setting it off again still passes this check and clears the notice,
            // and setting it on retries.
            if (slot.On == on && slot.Refused is null)
                return;
            // Every per-run flag is reset, including GoAhead, so a new turn-on on a metered
            // connection asks again.
            slot.On = on;
            slot.Refused = null;
            slot.Asking = null;
            slot.Paused = false;
            slot.Failed = false;
            slot.GoAhead = false;
            slot.StartWhenDone = false;
            // Cancelling leaves the flags clear, so RunAsync takes the cancellation catch and no
            // failure is shown.
            if (!on)
                slot.Download?.Cancel();
        }
        // The save runs outside the lock; Remember takes the lock itself to record NotSaved.
        Remember(feature, on);
        // Start publishes its own outcome; turning off has nothing to start, so it publishes here.
        if (on)
            Start(slot);
        else
            Publish();
    }

    /// <summary>Stops a download whose files this is, keeping whatever arrived.</summary>
    /// <param name="feature">The feature's settings key.</param>
    public void Pause(string feature)
    {
        Slot slot = SlotOf(feature);
        lock (_gate)
        {
            // Only a download this object runs can be paused.
            if (slot.Download is null)
                return;
            // Paused is set before the cancel so RunAsync's finally sees it and does not restart.
            slot.Paused = true;
            slot.Download.Cancel();
        }
        Publish();
    }

    /// <summary>Finishes a paused download from where it left off.</summary>
    /// <param name="feature">The feature's settings key.</param>
    public void Resume(string feature)
    {
        Slot slot = SlotOf(feature);
        lock (_gate)
        {
            if (!slot.On)
                return;
            // If the paused download has not finished settling, Start finds Download still set and
            // parks the request in StartWhenDone, so the restart happens in RunAsync's finally.
            slot.Paused = false;
            slot.Failed = false;
        }
        Start(slot);
    }

    /// <summary>Starts a withheld download without changing the switch.</summary>
    /// <param name="feature">The feature's settings key.</param>
    public void DownloadNow(string feature)
    {
        Slot slot = SlotOf(feature);
        lock (_gate)
        {
            if (!slot.On)
                return;
            // GoAhead lets the gate skip asking; it stays true until a download completes or the
            // switch moves.
            slot.GoAhead = true;
            slot.Paused = false;
            slot.Failed = false;
        }
        Start(slot);
    }

    /// <summary>Stops every download and timer, and lets go of the files' change notices.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            // A second Dispose returns here.
            if (_disposed)
                return;
            _disposed = true;
            foreach (Slot slot in _slots.Values)
            {
                // Downloads are only cancelled, not awaited; their finally blocks still run, but
                // Publish and Start then do nothing.
                slot.Download?.Cancel();
                slot.LookAgain?.Dispose();
                slot.Files.Changed -= OnFilesChanged;
            }
        }
    }

    /// <summary>
    /// An unknown key throws ArgumentException naming it.
    /// </summary>
    private Slot SlotOf(string feature) => _slots.TryGetValue(feature, out Slot? slot)
        ? slot
        : throw new ArgumentException($"'{feature}' is not a feature with files.", nameof(feature));

    /// <summary>Decides whether the files go now, and starts them where they may.</summary>
    /// <param name="slot">The feature's slot.</param>
    private void Start(Slot slot)
    {
        // These are read before the lock because they may touch the files.
        long needed = slot.Files.StillToDownload();
        string? drive = slot.Files.Folder;
        bool goAhead;
        DownloadGateVerdict verdict;
        CancellationTokenSource? download = null;
        lock (_gate)
        {
            // Disposed or off: nothing starts and nothing is published.
            if (_disposed || !slot.On)
                return;
            if (slot.Download is not null)
            {
                // A cancelled download still holds the slot, so this start is parked for
                // RunAsync's finally. A start against a live download is dropped; |= keeps an
                // earlier parked request.
                slot.StartWhenDone |= slot.Download.IsCancellationRequested;
                return;
            }
            // Copied under the lock for the gate call, which runs outside it.
            goAhead = slot.GoAhead;
        }
        // Nothing missing means no gate and no download; the view reads Ready.
        if (needed == 0)
        {
            Publish();
            return;
        }
        // Without a folder there is no drive to measure, so the download goes ahead.
        verdict = drive is null
            ? new DownloadGateVerdict(DownloadGateOutcome.Go, needed, null, null, ConnectionCost.Unknown)
            : DownloadGate.Decide(_freeSpace, _metered, drive, needed, goAhead);
        lock (_gate)
        {
            // Disposed while the gate was consulted: nothing starts and no timer is armed.
            if (_disposed)
                return;
            if (verdict.Outcome == DownloadGateOutcome.NeedsSpace)
            {
                // A refusal turns the switch off and keeps the verdict for the NeedsSpace view.
                slot.On = false;
                slot.Refused = verdict;
                slot.Asking = null;
            }
            else if (verdict.Outcome == DownloadGateOutcome.AskFirst)
            {
                // The switch stays on; the timer asks the gate again later.
                slot.Asking = verdict;
                LookAgainLater(slot);
            }
            else
            {
                slot.Asking = null;
                slot.Refused = null;
                // Percent is reset so the Math.Max in the progress handler starts from zero.
                slot.Percent = 0;
                // Setting Download marks the slot busy, so later starts park or drop until
                // RunAsync clears it.
                download = slot.Download = new CancellationTokenSource();
            }
        }
        if (verdict.Outcome == DownloadGateOutcome.NeedsSpace)
            Remember(slot.Files.Feature, false);
        // Published before the download runs, so the screen shows the new state at zero.
        Publish();
        if (download is not null)
        {
            Task task = RunAsync(slot, download);
            lock (_gate)
                slot.Run = task;
        }
    }

    /// <summary>Runs one download and settles what it leaves behind.</summary>
    /// <param name="slot">The feature's slot.</param>
    /// <param name="download">The download's switch — the slot's, and this one's own.</param>
    /// <returns>When the download and its settling have finished.</returns>
    private async Task RunAsync(Slot slot, CancellationTokenSource download)
    {
        var reporting = new ReportingProgress(percent =>
        {
            lock (_gate)
            {
                // A download this switch has stopped does not speak for the next one's bar.
                if (!ReferenceEquals(slot.Download, download))
                    return;
                // Progress never moves backward: 40 and then 38 keeps 40.
                slot.Percent = Math.Max(slot.Percent, percent);
            }
            // Called on the reporting thread; Publish posts to the screen's thread.
            Publish();
        });
        try
        {
            await slot.Files.DownloadAsync(reporting, download.Token).ConfigureAwait(true);
            lock (_gate)
            {
                // A finished download clears GoAhead, so the next one may ask again.
                slot.GoAhead = false;
                slot.Percent = 100;
            }
        }
        catch (OperationCanceledException) when (download.IsCancellationRequested)
        {
            // The user's pause is its own state; the switch is on and the bytes are kept.
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failure counts only while the switch is on. A cancellation exception without this
            // source's cancel request lands here and counts as a failure.
            lock (_gate)
                slot.Failed = slot.On;
        }
        finally
        {
            bool rebuild;
            lock (_gate)
            {
                // Only the slot's own download is cleared, never a newer handle.
                if (ReferenceEquals(slot.Download, download))
                    slot.Download = null;
                // The restart goes ahead only if a start was parked while this download wound down
                // and the switch is still on, not paused and not disposed. For example, a Resume
                // right after a Pause sets StartWhenDone with Paused false, so Start runs here.
                rebuild = slot.StartWhenDone && slot.On && !slot.Paused && !_disposed;
                slot.StartWhenDone = false;
            }
            download.Dispose();
            Publish();
            if (rebuild)
                Start(slot);
        }
    }

    /// <summary>Asks again once the download's own pause has ended.</summary>
    /// <param name="slot">The feature's slot.</param>
    private void LookAgainLater(Slot slot)
    {
        // At most one retry per slot is pending.
        slot.LookAgain?.Dispose();
        // A one-shot timer (infinite period) fires after ModelImprovements.LookAgainAfter and
        // posts to the dispatcher, so the retry runs on the same thread as user actions.
        slot.LookAgain = _clock.CreateTimer(
            _ => _dispatcher.Post(() =>
            {
                bool rebuild;
                lock (_gate)
                    rebuild = slot.On && slot.Asking is not null && !_disposed;
                if (rebuild)
                    Start(slot);
            }),
            null,
            ModelImprovements.LookAgainAfter,
            System.Threading.Timeout.InfiniteTimeSpan);
    }

    /// <summary>Writes one feature's saved choice, and notices when the disk refuses it.</summary>
    /// <remarks>The switch moved, but the next start does not know what it was moved to.</remarks>
    /// <param name="feature">The feature's settings key.</param>
    /// <param name="on">Where the switch is now.</param>
    private void Remember(string feature, bool on)
    {
        if (_store is null)
            return;
        bool saved;
        try
        {
            _store.SetFeatureOn(feature, on);
            saved = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            saved = false;
        }
        lock (_gate)
            SlotOf(feature).NotSaved = !saved;
    }

    /// <summary>Passes the files' own change notices to the screen's thread.</summary>
    /// <param name="sender">The files that changed.</param>
    /// <param name="e">Nothing about what changed.</param>
    private void OnFilesChanged(object? sender, EventArgs e) => Publish();

    /// <summary>Raises the change notice on the screen's thread, where it may touch the screen.</summary>
    private void Publish()
    {
        lock (_gate)
            if (_disposed)
                return;
        // Subscribers are read when the posted action runs, not when it is posted.
        _dispatcher.Post(() => Changed?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// One feature's files, the switch choice it is to carry into the next start, and the
    /// download working for it now.
    /// </summary>
    /// <remarks>
    /// <c>Download</c> doubles as the working-or-not record: null while nothing is fetching
    /// these files, and the handle a pause or a switch-flip cancels — which is why a second
    /// signal into a running download is parked in <c>StartWhenDone</c> rather than arriving as
    /// a second handle.
    /// </remarks>
    private sealed class Slot(IFeatureFiles files)
    {
        public IFeatureFiles Files { get; } = files;
        public bool On { get; set; }
        /// <summary>
        /// Set by DownloadNow so the gate does not ask on a metered or unknown connection.
        /// </summary>
        public bool GoAhead { get; set; }
        public bool Paused { get; set; }
        public bool Failed { get; set; }
        /// <summary>
        /// A start requested while a cancelled download is still settling; RunAsync's finally acts
        /// on it.
        /// </summary>
        public bool StartWhenDone { get; set; }
        public bool NotSaved { get; set; }
        /// <summary>
        /// Highest reported percent of the current download.
        /// </summary>
        public double Percent { get; set; }
        /// <summary>
        /// The NeedsSpace verdict, kept while the switch is off because of it.
        /// </summary>
        public DownloadGateVerdict? Refused { get; set; }
        /// <summary>
        /// The AskFirst verdict awaiting an answer or the timer's retry.
        /// </summary>
        public DownloadGateVerdict? Asking { get; set; }
        public CancellationTokenSource? Download { get; set; }

        /// <summary>
        /// The work this download is waiting to settle into — Settled's subject. Started as a
        /// completed task so that awaiting it before any download has been chosen returns at
        /// once rather than faulting on a task that was never assigned.
        /// </summary>
        public Task Run { get; set; } = Task.CompletedTask;

        /// <summary>The pause's own timer, named so a resume can stop it.</summary>
        public System.Threading.ITimer? LookAgain { get; set; }
    }

    /// <summary>
    /// The IProgress this floor hands a feature's files: it reports synchronously, on the thread
    /// the download reports from, rather than posting the way Progress{T} does.
    /// </summary>
    /// <remarks>
    /// Because reporting is synchronous, a faulting handler reaches the download's own error
    /// handling instead of disappearing into a post.
    /// </remarks>
    private sealed class ReportingProgress(Action<double> report) : IProgress<double>
    {
        /// <inheritdoc />
        public void Report(double value) => report(value);
    }
}
