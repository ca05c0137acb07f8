/*
 * Lists the three elevation levels the environment inspector can report.
 */
namespace Calletec.Infrastructure.Environment;

public enum EnvironmentElevation
{
    Unavailable,
    Elevated,
    Limited
}
