/*
 * Immutable record of host facts that the environment inspector returns.
 */
namespace Calletec.Infrastructure.Environment;

public sealed record EnvironmentInfo(
    string OperatingSystem,
    string Architecture,
    string CoreVersion,
    EnvironmentElevation Elevation,
    string RuntimeDataDirectory);
