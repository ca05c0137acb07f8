/*
 * Contract for asynchronously examining a component's installed environment, given its resolved
 * description, with cancellation support.
 */
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Resolution;

namespace Calletec.Runtime.Provisioning;

public interface IEnvironmentInspector
{
    Task<InstalledEnvironment> InspectAsync(
        RuntimeComponent component,
        ResolvedEnvironment resolved,
        CancellationToken cancellationToken = default);
}
