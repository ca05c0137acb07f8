/*
 * Keeps the state of a photograph-tools install that both Settings and the wizard read, and raises
 * change events whenever it moves. Start, Begin and Update mark it running with the latest
 * progress, and Finish clears it. Begin can also register the run as work under way through
 * TrackedInstall. That registration is swapped under _gate and withdrawn on the dispatcher's
 * thread. The same file sizes the tools from the shipped manifest and picks which runtime
 * components an install needs, along with the room each takes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using DradeDor.Navigation;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.Settings;
using Calletec.Runtime.Manifest;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>
/// Shared owner for installing only the photograph-tools runtime from either surface that
/// can start it. Both the Settings button and the wizard's photograph-tools page go
/// through this one place and read its running state, message and progress.
/// </summary>
public sealed class PhotographToolsInstall : IPhotographToolsInstall, INotifyPropertyChanged
{
    /// <summary>The name this install registers when a run is under way.</summary>
    public const string WorkName = "Installing the photograph tools";

    /// <summary>
    /// When null, nothing is ever registered, and only the state and its change events are kept.
    /// </summary>
    private readonly IWorkInProgress? _work;
    /// <summary>
    /// When null, the registration is withdrawn on whichever thread calls Finish.
    /// </summary>
    private readonly IUiDispatcher? _dispatcher;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Read and written only under _gate. The three state properties are set without the lock.
    /// </summary>
    private TrackedInstall? _tracked;
    private readonly object _gate = new();

    public PhotographToolsInstall(IWorkInProgress? work = null, IUiDispatcher? dispatcher = null, TimeProvider? clock = null)
    {
        _work = work;
        _dispatcher = dispatcher;
        _clock = clock ?? TimeProvider.System;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>True while an install is under way.</summary>
    public bool IsRunning { get; private set; }

    /// <summary>The plain-language sentence the progress block shows, or null when no
    /// install is running.</summary>
    public string? Message { get; private set; }

    /// <summary>The progress the install reports; null when no install is running.</summary>
    public RuntimeRepairLive? Live { get; private set; }

    /// <summary>Begins a photograph-tools-only install.</summary>
    public void Start(RuntimeRepairLive live)
    {
        ArgumentNullException.ThrowIfNull(live);
        // Start never touches _tracked, so a registration from an earlier Begin stays until
        // Finish.
        Apply(running: true, live);
    }

    /// <summary>
    /// Begins an install and registers it as work under way, with
    /// <paramref name="endWork"/> as its stop. The registration is withdrawn by
    /// <see cref="Finish"/>; a second call replaces and withdraws the first registration.
    /// </summary>
    public void Begin(RuntimeRepairLive live, Action endWork)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(endWork);

        // The new registration is entered before the swap and outside the lock.
        var tracked = _work is null ? null : TrackedInstall.Enter(_work, _clock, live.Title, endWork);

        TrackedInstall? previous;
        lock (_gate)
        {
            previous = _tracked;
            _tracked = tracked;
        }

        // One install owns one registration, so a second `Begin` cannot leave the first
        // registered with nobody answering for it.
        previous?.Dispose();
        // The replaced registration is disposed directly on the calling thread, not through the
        // dispatcher as Finish does.
        Apply(running: true, live);
    }

    /// <summary>Continues under way — the caller still finishes with <see cref="Finish"/>.</summary>
    public void Update(RuntimeRepairLive live)
    {
        ArgumentNullException.ThrowIfNull(live);
        Apply(running: true, live);
    }

    public void Finish()
    {
        var tracked = DetachTracking();

        try
        {
            // An already idle install raises no change events. The finally still withdraws any
            // registration, even if a handler throws.
            if (IsRunning || Live is not null || Message is not null)
            {
                Apply(running: false, live: null);
            }
        }
        finally
        {
            EndTracking(tracked);
        }
    }

    /// <summary>Takes the registration out under the lock, so only one caller
    /// withdraws it.</summary>
    private TrackedInstall? DetachTracking()
    {
        lock (_gate)
        {
            var tracked = _tracked;
            _tracked = null;
            return tracked;
        }
    }

    /// <summary>
    /// Withdraws the registration on the dispatcher's thread: directly when already on
    /// it or when there is no dispatcher, otherwise posted to it.
    /// </summary>
    private void EndTracking(TrackedInstall? tracked)
    {
        if (tracked is null)
        {
            return;
        }

        // Disposes inline when already on the UI thread, or when there is no dispatcher.
        if (_dispatcher is null || _dispatcher.CheckAccess())
        {
            tracked.Dispose();
            return;
        }

        // Otherwise the disposal is queued and runs after Finish has returned.
        _dispatcher.Post(tracked.Dispose);
    }

    private void Apply(bool running, RuntimeRepairLive? live)
    {
        // All three values are set before the first event, so every handler sees a consistent
        // state. Message comes from live.StatusText and is null when live is null.
        IsRunning = running;
        Live = live;
        Message = live?.StatusText;

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRunning)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Message)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Live)));
    }

    /// <summary>
    /// A progress account and its registration, held as one thing so retiring the
    /// account always retires the registration with it.
    /// </summary>
    private sealed class TrackedInstall : IDisposable
    {
        private readonly EffortLedgerViewModel _ledger;
        private readonly IDisposable _tracking;
        private bool _disposed;

        private TrackedInstall(EffortLedgerViewModel ledger, IDisposable tracking)
        {
            _ledger = ledger;
            _tracking = tracking;
        }

        public static TrackedInstall Enter(IWorkInProgress work, TimeProvider clock, string title, Action stop)
        {
            // Sets up a one-step account named after the run, at step 0, with its start taken from
            // the injected clock so tests control the time.
            var ledger = new EffortLedgerViewModel(clock);
            ledger.Show([title]);
            ledger.Advance(0, null);
            ledger.StartedAt = clock.GetUtcNow();
            // Registered as Maintenance work with the caller's stop action, so the
            // work-in-progress surface can stop the install.
            return new TrackedInstall(ledger, work.Track(WorkKind.Maintenance, ledger, null, stop, WorkName));
        }

        /// <summary>Clears the account, then withdraws the registration, then releases
        /// the account. Runs once.</summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set first, so a second call, even one made during disposal, returns at
            // once.
            _disposed = true;
            _ledger.StartedAt = null;
            _ledger.Clear();
            // The registration is withdrawn before the account is released, so it never holds a
            // disposed ledger.
            _tracking.Dispose();
            _ledger.Dispose();
        }
    }
}

/// <summary>
/// Marks that the install under way is for the photograph tools only. Set by
/// <see cref="BeginPhotographToolsOnly"/> and cleared by <see cref="End"/>.
/// </summary>
public sealed class PhotographToolsInstallScope
{
    public bool OnlyPhotographTools { get; private set; }

    /// <summary>
    /// A plain flag with no count: after two BeginPhotographToolsOnly calls, a single End clears
    /// it.
    /// </summary>
    public void BeginPhotographToolsOnly() => OnlyPhotographTools = true;

    public void End() => OnlyPhotographTools = false;
}

/// <summary>
/// The size of the photograph tools on this machine, written where every surface that
/// mentions it can read it rather than duplicated into each.
/// </summary>
public static class PhotographToolsSize
{
    /// <summary>
    /// The backend's figures, taken from the one place they are recorded: the shipped
    /// manifest.
    /// </summary>
    private static readonly ComponentManifest Backend =
        RuntimeManifest.CreateDefault().GetComponent(RuntimeComponent.Backend);

    /// <summary>
    /// The room the photograph tools take while they install, from the manifest.
    /// </summary>
    public static long InstalledBytes { get; } = Backend.RoomBytes;

    /// <summary>What remains on disk once the tools are settled, from the manifest.</summary>
    public static long RestingBytes { get; } = Backend.StaysBytes;

    /// <summary>
    /// The room an install needs beyond what stays afterwards, given back once it ends.
    /// </summary>
    public static long UnpackRoomBytes => InstalledBytes - RestingBytes;

    /// <summary>The sentence the offers share, so changing it changes every place at once.</summary>
    public static string About { get; } = ByteSize.About(RestingBytes);
}

/// <summary>
/// What an install or repair installs on this machine, and what room it must hold for.
/// </summary>
internal static class RuntimeComponentsHere
{
    /// <summary>
    /// Every runtime component, for an install of the whole program.
    /// </summary>
    public static IReadOnlyList<RuntimeComponent> All { get; } = [RuntimeComponent.Backend, RuntimeComponent.Training, RuntimeComponent.Inference];

    /// <summary>
    /// Only the photograph tools.
    /// </summary>
    public static IReadOnlyList<RuntimeComponent> ImageToolsOnly { get; } = [RuntimeComponent.Backend];

    /// <summary>
    /// Returns every component unless ComputeIntentModelPresence says the base models are skipped
    /// on this machine for this intent; then only the Backend is installed.
    /// </summary>
    public static IReadOnlyList<RuntimeComponent> For(ComputeIntent intent, bool machineCanHostCuda)
    {
        if (!ComputeIntentModelPresence.SkipsBaseWeightsHere(intent, machineCanHostCuda))
        {
            return All;
        }

        // The base models are skipped here, so only the photograph tools are installed.
        return ImageToolsOnly;
    }

    /// <summary>
    /// photographToolsOnly true overrides the intent entirely; false falls back to the two-argument
    /// overload.
    /// </summary>
    public static IReadOnlyList<RuntimeComponent> For(ComputeIntent intent, bool machineCanHostCuda, bool photographToolsOnly)
    {
        if (!photographToolsOnly)
        {
            return For(intent, machineCanHostCuda);
        }

        // A photograph-tools-only install installs the photograph tools whatever the intent.
        return ImageToolsOnly;
    }

    public static long BytesFor(IReadOnlyList<RuntimeComponent> components)
    {
        ArgumentNullException.ThrowIfNull(components);
        // Any component other than Backend asks for a flat 8,000,000,000 bytes. A list of only
        // Backend, or an empty list, gets the photograph-tools figure. Per component, each image
        // tier gets (8,000,000,000 − tools) / 2, so Backend plus both tiers adds up to the flat
        // figure, give or take one byte of integer division.
        return components.Any(component => component != RuntimeComponent.Backend) ? AcquisitionFootprint.RuntimeBytes : AcquisitionFootprint.ImageToolsRuntimeBytes;
    }

    /// <summary>
    /// What holding one component can need. Each image tier takes half of what the
    /// whole install needs beyond the photograph tools.
    /// </summary>
    public static long BytesFor(RuntimeComponent component) => component switch
    {
        RuntimeComponent.Backend => AcquisitionFootprint.ImageToolsRuntimeBytes,
        _ => (AcquisitionFootprint.RuntimeBytes - AcquisitionFootprint.ImageToolsRuntimeBytes) / 2,
    };
}
