/*
 * Builds an EnvironmentInfo by combining host data with the results of two external commands.
 * InspectAsync first runs calletec --version and uses its trimmed standard output as the core
 * version. It then awaits the elevation probe, so the two commands always run one after the other.
 * The operating system, architecture and data folder come straight from the injected host
 * selector.
 */
using System.Security.Principal;
using Calletec.Infrastructure.Files.CalletecFiles;
using Calletec.Infrastructure.Processes;

namespace Calletec.Infrastructure.Environment;

public sealed class DefaultEnvironmentInspector(
    ProcessSearch provider,
    HostSelector host) : EnvironmentInspector
{
    public async ValueTask<EnvironmentInfo> InspectAsync()
    {
        var run = await provider.RunAsync(new ProcessSearchRequest
        {
            FileName = "calletec",
            Parameters = ["--version"],
            TimeoutMs = 2000
        });

        return new EnvironmentInfo(
            OperatingSystem: host.Os.ToString(),
            Architecture: host.Architecture.ToString(),
            CoreVersion: run.StandardOutput.Value.Trim(),
            Elevation: await ProbeElevationAsync(),
            RuntimeDataDirectory: host.Paths.CalletecDirectory.FullPath);
    }

    private async ValueTask<EnvironmentElevation> ProbeElevationAsync()
    {
        // Windows probes with fltmc.exe and other systems with id -u, and each run is capped at
        // 2000 ms.
        var probe = host.Os is OperatingSystemKind.Windows
            ? await provider.RunAsync(new ProcessSearchRequest
            {
                FileName = "fltmc.exe",
                TimeoutMs = 2000
            })
            : await provider.RunAsync(new ProcessSearchRequest
            {
                FileName = "id",
                Parameters = ["-u"],
                TimeoutMs = 2000
            });

        // Without an exit code the probe gives nothing to judge, so the level is Unavailable on
        // every platform.
        if (probe.ExitCode.IsMissing) return EnvironmentElevation.Unavailable;

        var output = probe.StandardOutput.Value.Trim();
        // The denial text is checked before the exit code, so a denied run is Limited whatever it
        // returns. Exit 0 without that text is Elevated, and anything else is Unavailable.
        if (host.Os is OperatingSystemKind.Windows)
            return output.Contains("Access is denied.", StringComparison.OrdinalIgnoreCase) ? EnvironmentElevation.Limited :
                probe.ExitCode.Value == 0 ? EnvironmentElevation.Elevated :
                EnvironmentElevation.Unavailable;

        // id -u prints the numeric user id: "0" is root and Elevated, empty output is Unavailable,
        // and any other id such as "1000" is Limited.
        return output is "0" ? EnvironmentElevation.Elevated :
            output.Length == 0 ? EnvironmentElevation.Unavailable :
            EnvironmentElevation.Limited;
    }
}
