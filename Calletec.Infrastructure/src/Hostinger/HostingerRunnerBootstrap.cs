/*
 * Brings a Hostinger server up to serve runs: starts it when it is not running, waits until it
 * runs with an address, checks the runner's installation is on it, deploys the runner's Docker
 * project and hands back the address the runner answers on.
 */
using System.Globalization;

namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// Each call runs the whole sequence, so a server already running with an address skips the start
/// and the wait but still gets the project deployed again.
/// </summary>
public sealed class HostingerRunnerBootstrap
{
    /// <summary>
    /// Counted from just after the start request; a machine that is not running with an IPv4
    /// address by then makes the call throw a HostingerException.
    /// </summary>
    public static readonly TimeSpan StartWait = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan Poll = TimeSpan.FromSeconds(5);

    private readonly IHostingerVpsApi _vps;
    private readonly IHostingerSshExecutor _ssh;
    private readonly Func<string> _sshPrivateKeyPem;

    public HostingerRunnerBootstrap(IHostingerVpsApi vps, IHostingerSshExecutor ssh, Func<string> sshPrivateKeyPem)
    {
        ArgumentNullException.ThrowIfNull(vps);
        ArgumentNullException.ThrowIfNull(ssh);
        ArgumentNullException.ThrowIfNull(sshPrivateKeyPem);
        _vps = vps;
        _ssh = ssh;
        _sshPrivateKeyPem = sshPrivateKeyPem;
    }

    /// <summary>The compose file the runner project is deployed from.</summary>
    public static string ComposeContent => string.Create(CultureInfo.InvariantCulture, $"""
        services:
          runner:
            image: {HostingerRunnerProject.RunnerImageTag}
            restart: unless-stopped
            ports:
              - "{HostingerRunnerProject.RunnerPort}:{HostingerRunnerProject.RunnerPort}"
            volumes:
              - {HostingerRunnerProject.InstallRoot}:{HostingerRunnerProject.InstallRoot}
              - {HostingerRunnerProject.ProprietaryTreePath}:{HostingerRunnerProject.ProprietaryTreePath}:ro
        """);

    public async Task<Uri> EnsureRunnerAsync(int virtualMachineId, CancellationToken cancellationToken = default)
    {
        // The key is checked before any VPS call, so a missing key fails before a server is
        // started that the SSH check could never reach.
        if (string.IsNullOrWhiteSpace(_sshPrivateKeyPem()))
            throw new HostingerException("No SSH key for the Hostinger server is stored on this computer.");

        var vm = await _vps.GetVirtualMachineAsync(virtualMachineId, cancellationToken).ConfigureAwait(false);
        // The state read here is not refreshed after the start request, so a machine that was not
        // running always waits at least one poll below.
        if (vm.State != HostingerVmState.Running)
            await _vps.StartVirtualMachineAsync(virtualMachineId, cancellationToken).ConfigureAwait(false);

        var deadline = DateTimeOffset.UtcNow + StartWait;
        // Both conditions are needed because a machine can report running before it has an
        // address, and the address feeds the SSH check and the returned URI.
        while (vm.State != HostingerVmState.Running || string.IsNullOrWhiteSpace(vm.Ipv4))
        {
            if (DateTimeOffset.UtcNow > deadline)
                throw new HostingerException($"The Hostinger server {virtualMachineId} did not start within {StartWait.TotalMinutes:0} minutes.");
            // The deadline is tested before each pause, so the last read can land up to one poll
            // after it; the next pass then throws.
            await Task.Delay(Poll, cancellationToken).ConfigureAwait(false);
            vm = await _vps.GetVirtualMachineAsync(virtualMachineId, cancellationToken).ConfigureAwait(false);
        }

        // Either the current or the legacy installation path is accepted; deployment comes after
        // this because the compose file mounts that tree read-only.
        if (!await _ssh.PathExistsAsync(vm.Ipv4!, HostingerRunnerProject.ProprietaryTreePath, cancellationToken).ConfigureAwait(false)
            && !await _ssh.PathExistsAsync(vm.Ipv4!, HostingerRunnerProject.LegacyProprietaryTreePath, cancellationToken).ConfigureAwait(false))
        {
            throw new HostingerException("The Hostinger server does not hold the runner's installation, so it cannot serve runs.");
        }

        await _vps.DeployRunnerProjectAsync(virtualMachineId, HostingerRunnerProject.ProjectName, ComposeContent, cancellationToken).ConfigureAwait(false);
        // The trailing slash lets the runner client's relative paths, such as status/<id>, resolve
        // directly under the server's root.
        return new Uri(string.Create(CultureInfo.InvariantCulture, $"http://{vm.Ipv4}:{HostingerRunnerProject.RunnerPort}/"));
    }
}
