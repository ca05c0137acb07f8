/*
 * The rented endpoint of a run on Hostinger: the account's server named for the role, brought up
 * with its runner when a run needs it and stood down once the last holder has let go and the idle
 * timeout has passed with no new holder. A withdrawn Hostinger road, missing credentials or no
 * server named refuse before anything is started. Hostinger has no data centre placement: a placed
 * acquisition is the same as a plain one.
 */
using System.Collections.Concurrent;
using Calletec.Infrastructure.RunPod.Provision;

namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// One Holding per endpoint id counts the leases out on that server. Its lock guards both the count
/// and the scheduled stand-down, so acquire and release agree on whether a teardown may run.
/// Holdings stay in the dictionary once added.
/// </summary>
public sealed class HostingerEndpointLifecycle : IRentedEndpointLifecycle
{
    private readonly IHostingerCredentialStore _credentials;
    private readonly IHostingerVpsApi _vps;
    private readonly HostingerRunnerBootstrap _bootstrap;
    private readonly HostingerTeardown _teardown;
    private readonly IHostingerVmRegistry _vms;
    private readonly HostingerRunnerRegistry _runners;
    private readonly IHostingerRemoteWithdrawStore? _withdraw;
    private readonly TimeSpan _idleTimeout;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Keys are runner endpoint ids, compared ordinally.
    /// </summary>
    private readonly ConcurrentDictionary<string, Holding> _holdings = new(StringComparer.Ordinal);

    /// <summary>
    /// Holders is the number of leases not yet released. PendingStandDown cancels the idle teardown
    /// that the last release scheduled.
    /// </summary>
    private sealed class Holding
    {
        public int Holders;
        public CancellationTokenSource? PendingStandDown;
    }

    public HostingerEndpointLifecycle(
        IHostingerCredentialStore credentials,
        IHostingerVpsApi vps,
        HostingerRunnerBootstrap bootstrap,
        HostingerTeardown teardown,
        IHostingerVmRegistry vms,
        HostingerRunnerRegistry runners,
        IHostingerRemoteWithdrawStore? remoteWithdraw = null,
        TimeSpan? idleTimeout = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(vps);
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(teardown);
        ArgumentNullException.ThrowIfNull(vms);
        ArgumentNullException.ThrowIfNull(runners);
        _credentials = credentials;
        _vps = vps;
        _bootstrap = bootstrap;
        _teardown = teardown;
        _vms = vms;
        _runners = runners;
        _withdraw = remoteWithdraw;
        // The given timeout, or the default when none is given, is clamped into the minimum to
        // maximum range. A value below the minimum becomes the minimum.
        _idleTimeout = Math.Clamp(
            (idleTimeout ?? HostingerLimits.DefaultIdleTimeout).Ticks,
            HostingerLimits.MinimumIdleTimeout.Ticks,
            HostingerLimits.MaximumIdleTimeout.Ticks) is var ticks ? TimeSpan.FromTicks(ticks) : HostingerLimits.DefaultIdleTimeout;
        _clock = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// The placement is ignored, and the acquisition goes through the plain path.
    /// </summary>
    public Task<RentedEndpointAcquisition> AcquirePlacedAsync(EndpointRole role, RentedRunPlacement placement, CancellationToken cancellationToken = default)
        => AcquireAsync(role, cancellationToken);

    public async Task<RentedEndpointAcquisition> AcquireAsync(EndpointRole role, CancellationToken cancellationToken = default)
    {
        // The checks run in order: withdrawal, then credentials, then a named server. A refusal
        // here creates no holding.
        if (_withdraw?.IsWithdrawn == true)
            return new RentedEndpointAcquisition(RentedEndpointStatus.ProviderRefused, null, "Runs on Hostinger are withdrawn.");
        if (!_credentials.IsSetupComplete)
            return new RentedEndpointAcquisition(RentedEndpointStatus.NotConfigured, null, "No Hostinger account and server key are stored on this computer.");
        if (_vms.ResolveVmId(role) is not { } vm)
            return new RentedEndpointAcquisition(RentedEndpointStatus.NotConfigured, null, "No Hostinger server is named for this kind of work.");

        var endpointId = HostingerRunnerRegistry.EndpointIdFor(vm);
        var holding = _holdings.GetOrAdd(endpointId, _ => new Holding());
        bool wasCreated;
        // Adding the holder and cancelling any scheduled stand-down happen under the same lock
        // that release takes, so a teardown waiting on idle is called off. WasCreated records
        // whether the registry lacked a runner at that moment.
        lock (holding)
        {
            holding.Holders++;
            holding.PendingStandDown?.Cancel();
            holding.PendingStandDown = null;
            wasCreated = !_runners.TryGet(endpointId, out _);
        }

        try
        {
            // The bootstrap runs outside the lock, so concurrent acquisitions of one server may
            // each call it. The runner recorded last is the one kept.
            var runner = await _bootstrap.EnsureRunnerAsync(vm, cancellationToken).ConfigureAwait(false);
            _runners.Record(endpointId, runner);
        }
        catch (HostingerException ex)
        {
            // On a Hostinger refusal, the holder taken above is given back. If it was the only
            // holder, this schedules an idle stand-down.
            await ReleaseAsync(vm, endpointId).ConfigureAwait(false);
            return new RentedEndpointAcquisition(RentedEndpointStatus.ProviderRefused, null, ex.Message);
        }

        // Releasing the lease goes through ReleaseAsync. Unpausing reruns the bootstrap, records
        // the runner again and always answers Raised.
        var lease = new RentedEndpointLease(
            endpointId,
            role,
            wasCreated,
            wasRestored: false,
            () => ReleaseAsync(vm, endpointId),
            async token =>
            {
                _runners.Record(endpointId, await _bootstrap.EnsureRunnerAsync(vm, token).ConfigureAwait(false));
                return RentedEndpointUnpause.Raised;
            });
        return new RentedEndpointAcquisition(RentedEndpointStatus.Ready, lease);
    }

    /// <summary>
    /// No request is sent to Hostinger. Ready lists each named role whose server has a recorded
    /// runner, and both roles can be listed for one server when only the shared variable names it.
    /// </summary>
    public Task<RentedEndpointReadiness> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (_withdraw?.IsWithdrawn == true)
            return Task.FromResult(new RentedEndpointReadiness(RentedEndpointStatus.ProviderRefused, [], "Runs on Hostinger are withdrawn."));
        if (!_credentials.IsSetupComplete)
            return Task.FromResult(new RentedEndpointReadiness(RentedEndpointStatus.NotConfigured, [], "No Hostinger account and server key are stored on this computer."));

        var named = new[] { EndpointRole.Training, EndpointRole.Rendering }.Where(role => _vms.ResolveVmId(role) is not null).ToArray();
        return Task.FromResult(named.Length == 0
            ? new RentedEndpointReadiness(RentedEndpointStatus.NotConfigured, [], "No Hostinger server is named for this kind of work.")
            : new RentedEndpointReadiness(RentedEndpointStatus.Ready,
                [.. named.Where(role => _runners.TryGet(HostingerRunnerRegistry.EndpointIdFor(_vms.ResolveVmId(role)!.Value), out _))]));
    }

    /// <summary>
    /// An endpoint never acquired answers AlreadyReleased. The count is floored at zero, so with
    /// two holders the first release answers StillNeeded and the second schedules the stand-down.
    /// </summary>
    private ValueTask<RentedEndpointStandDown> ReleaseAsync(int vm, string endpointId)
    {
        if (!_holdings.TryGetValue(endpointId, out var holding))
            return ValueTask.FromResult(RentedEndpointStandDown.AlreadyReleased);

        CancellationTokenSource pending;
        lock (holding)
        {
            holding.Holders = Math.Max(0, holding.Holders - 1);
            if (holding.Holders > 0)
                return ValueTask.FromResult(RentedEndpointStandDown.StillNeeded);
            pending = holding.PendingStandDown = new CancellationTokenSource();
        }

        // The stand-down is not awaited. The release answers LeftReady at once, and the server
        // stays up until the idle timeout passes.
        _ = StandDownWhenIdleAsync(vm, endpointId, pending.Token);
        return ValueTask.FromResult(RentedEndpointStandDown.LeftReady);
    }

    private async Task StandDownWhenIdleAsync(int vm, string endpointId, CancellationToken reacquired)
    {
        try
        {
            // The delay runs on the injected clock. An acquisition that arrives during it cancels
            // the token, and the method returns without touching the server.
            await Task.Delay(_idleTimeout, _clock, reacquired).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The runner is forgotten before teardown, so ExecutionFor refuses from then on. The
        // teardown takes no token and cannot be cancelled once started.
        _runners.Forget(endpointId);
        await _teardown.StandDownAsync(vm, CancellationToken.None).ConfigureAwait(false);
    }
}
