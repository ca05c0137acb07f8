/*
 * Synchronous contract mapping a runtime component to its resolved environment.
 */
using Calletec.Runtime.Manifest;

namespace Calletec.Runtime.Resolution;

public interface IRuntimeResolver
{
    ResolvedEnvironment Resolve(RuntimeComponent component);
}
