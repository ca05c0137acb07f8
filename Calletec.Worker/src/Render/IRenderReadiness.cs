/*
 * Asynchronous readiness check that yields an optional string.
 */
namespace Calletec.Worker.Render;

public interface IRenderReadiness
{
    Task<string?> WhyNotAsync(CancellationToken cancellationToken = default);
}
