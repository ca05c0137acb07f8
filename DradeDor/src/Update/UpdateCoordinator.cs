/*
 * Owns this copy's update transaction. A check asks the Velopack feed for a newer release, then has
 * the release-index gate prove what was offered; only a proved release may install. The install
 * asks the gate again, downloads with progress, and applies the update with a restart. At start
 * the coordinator checks once in the background and, when a proved update waits and the owner has
 * attested, offers it in the notice box. A copy with no feed set, or not installed by Velopack,
 * does not update itself.
 */
using DradeDor.Controls;
using DradeDor.Navigation;
using DradeDor.Onboarding;
using Velopack;

namespace DradeDor.Update;

/// <summary>What an update check found.</summary>
public enum UpdateCheckOutcome
{
    /// <summary>This copy cannot update itself.</summary>
    NotSupported,
    /// <summary>The feed could not be reached.</summary>
    Unreachable,
    /// <summary>Nothing newer is out.</summary>
    UpToDate,
    /// <summary>A newer release is offered; <see cref="UpdateCoordinator.InstallAvailability"/> says whether it may install.</summary>
    Offered,
}

/// <summary>Checks for, proves and installs updates of this copy.</summary>
public sealed class UpdateCoordinator
{
    internal const string NothingOfferedCopy = "No update is waiting.";
    internal const string RefusedCopy = "The offered update could not be proved genuine, so Calletec did not install it.";
    internal const string OfferHeading = "An update is ready";
    internal const string OfferBody = "A newer Calletec is ready to install. Calletec restarts to finish it.";
    internal const string InstallLabel = "Install and restart";
    internal const string LaterLabel = "Not now";

    /// <summary>The consent wording an offer at start waits for.</summary>
    private const int WordingVersion = 2;

    private readonly UpdateFeedOptions _options;
    private readonly IReleaseIndexGate _gate;
    private readonly INoticeBox? _notice;
    private readonly IUiDispatcher? _ui;
    private readonly Lazy<UpdateManager?> _manager;
    private UpdateInfo? _offered;
    private UpdateRefusedException? _refused;

    internal UpdateCoordinator(UpdateFeedOptions options, IReleaseIndexGate gate, INoticeBox? notice = null, IUiDispatcher? ui = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(gate);
        _options = options;
        _gate = gate;
        _notice = notice;
        _ui = ui;
        _manager = new Lazy<UpdateManager?>(() => options.IsConfigured ? new UpdateManager(options.FeedUrl!) : null);
    }

    /// <summary>True when a feed is set and Velopack installed this copy.</summary>
    public bool IsSupported => _manager.Value is { IsInstalled: true };

    /// <summary>Whether the offered release may install now, and why not when it may not.</summary>
    public Availability InstallAvailability => _offered is null
        ? Availability.Withheld(NothingOfferedCopy)
        : _refused is null ? Availability.Available : Availability.Withheld(RefusedCopy);

    /// <summary>Checks the feed and proves what it offers.</summary>
    public async Task<UpdateCheckOutcome> CheckOnDemandAsync(CancellationToken cancellationToken)
    {
        if (!IsSupported)
        {
            return UpdateCheckOutcome.NotSupported;
        }
        var manager = _manager.Value!;
        UpdateInfo? info;
        try
        {
            info = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return UpdateCheckOutcome.Unreachable;
        }
        _offered = null;
        _refused = null;
        if (info is null)
        {
            return UpdateCheckOutcome.UpToDate;
        }
        try
        {
            _offered = await _gate.ProveAsync(manager.CurrentVersion?.ToString() ?? string.Empty, info, cancellationToken).ConfigureAwait(false);
        }
        catch (UpdateRefusedException refused)
        {
            _offered = info;
            _refused = refused;
        }
        return UpdateCheckOutcome.Offered;
    }

    /// <summary>Installs the proved release and restarts; false when it did not go ahead.</summary>
    public async Task<bool> InstallOfferedAsync(IProgress<int> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(progress);
        if (_offered is not { } offered || _refused is not null || _manager.Value is not { } manager)
        {
            return false;
        }
        try
        {
            _gate.Demand(offered);
            await manager.DownloadUpdatesAsync(offered, progress.Report, cancellationToken).ConfigureAwait(false);
            _gate.Demand(offered);
            manager.ApplyUpdatesAndRestart(offered.TargetFullRelease);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// The check at start: once the owner has attested, a proved update is offered in the notice
    /// box. Never throws.
    /// </summary>
    public async Task OfferAtStartupAsync(IConsentRecord consent)
    {
        ArgumentNullException.ThrowIfNull(consent);
        try
        {
            if (!consent.Covers(WordingVersion) || _notice is null
                || await CheckOnDemandAsync(CancellationToken.None).ConfigureAwait(false) != UpdateCheckOutcome.Offered
                || !InstallAvailability.IsAvailable)
            {
                return;
            }
            void Offer() => _notice.Show(Notice.Decision(OfferHeading, OfferBody, InstallLabel,
                () => _ = InstallOfferedAsync(new Progress<int>(), CancellationToken.None), LaterLabel));
            if (_ui is null)
            {
                Offer();
            }
            else
            {
                _ui.Post(Offer);
            }
        }
        catch (Exception)
        {
            // An offer that cannot be made is no reason to trouble the start.
        }
    }
}
