/*
 * Decides whether a live process is the worker a WorkerInfo recorded, first by start time and then
 * by executable path.
 */
using Calletec.Infrastructure.Journal;
using Calletec.Worker.Hosting;

namespace Calletec.Worker.Client;

public static class WorkerIdentity
{
    public static TimeSpan StartTolerance => TimeSpan.FromMinutes(1);

    public static TimeSpan StartSkew => TimeSpan.FromSeconds(5);

    public static bool Matches(WorkerInfo info, DateTimeOffset liveStartUtc, string? liveExecutablePath)
    {
        ArgumentNullException.ThrowIfNull(info);

        var drift = info.StartedUtc - liveStartUtc;
        // Drift is the recorded start minus the live start. The recorded start may be up to 1
        // minute later or 5 seconds earlier: 30 s later passes, while 6 s earlier fails.
        if (drift > StartTolerance || drift < -StartSkew)
        {
            return false;
        }

        // If either path is missing, the start time alone decides.
        if (string.IsNullOrEmpty(liveExecutablePath) || string.IsNullOrEmpty(info.ExecutablePath))
        {
            return true;
        }

        return string.Equals(info.ExecutablePath, liveExecutablePath, HostPaths.Comparison);
    }
}
