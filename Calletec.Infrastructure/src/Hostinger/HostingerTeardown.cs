/*
 * Stands a Hostinger server down after its runs: takes the runner's project down and stops the
 * server, so it stops costing. A failed attempt is tried once more after the retry delay.
 */
namespace Calletec.Infrastructure.Hostinger;

public sealed class HostingerTeardown
{
    private readonly IHostingerVpsApi _vps;
    private readonly TimeProvider _clock;

    public HostingerTeardown(IHostingerVpsApi vps, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(vps);
        _vps = vps;
        _clock = clock ?? TimeProvider.System;
    }

    public async Task<bool> StandDownAsync(int virtualMachineId, CancellationToken cancellationToken = default)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await _vps.DeleteRunnerProjectAsync(virtualMachineId, HostingerRunnerProject.ProjectName, cancellationToken).ConfigureAwait(false);
                await _vps.StopVirtualMachineAsync(virtualMachineId, cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex) when (attempt < 2 && ex is HostingerException or HttpRequestException)
            {
                await Task.Delay(HostingerLimits.TeardownRetryDelay, _clock, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HostingerException or HttpRequestException)
            {
                return false;
            }
        }
    }
}
