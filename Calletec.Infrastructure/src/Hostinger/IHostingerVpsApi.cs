/*
 * Async VPS calls keyed by an integer VM id: two read VM state, two change power state, and two
 * act on a Compose project named by the caller.
 */
namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// The narrow VPS control surface, verified against official documentation:
/// list/get/start/stop virtual machines, and Docker
/// project deployment/deletion with raw YAML content. Nothing here is
/// user-arbitrary.
/// </summary>
public interface IHostingerVpsApi
{
    /// <summary>
    /// Lists every VM the account holds; the integer ids it returns are what every other call here
    /// takes.
    /// </summary>
    Task<IReadOnlyList<HostingerVirtualMachine>> ListVirtualMachinesAsync(CancellationToken cancellationToken = default);

    Task<HostingerVirtualMachine> GetVirtualMachineAsync(int virtualMachineId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Start and stop return no value, so their outcome shows only through the returned task
    /// completing or faulting.
    /// </summary>
    Task StartVirtualMachineAsync(int virtualMachineId, CancellationToken cancellationToken = default);

    Task StopVirtualMachineAsync(int virtualMachineId, CancellationToken cancellationToken = default);

    /// <summary>Deploys or updates a Docker Compose project from raw YAML content — never a file upload, never create-then-attach.</summary>
    Task DeployRunnerProjectAsync(int virtualMachineId, string projectName, string composeContent, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes by project name alone, so the name must match the one the deploy call used.
    /// </summary>
    Task DeleteRunnerProjectAsync(int virtualMachineId, string projectName, CancellationToken cancellationToken = default);
}
