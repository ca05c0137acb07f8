/*
 * Contract for gathering an EnvironmentInfo about the current machine asynchronously.
 */
namespace Calletec.Infrastructure.Environment;

public interface EnvironmentInspector
{
    ValueTask<EnvironmentInfo> InspectAsync();
}
