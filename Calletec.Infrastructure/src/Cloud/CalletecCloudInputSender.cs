/*
 * Identifies a process by its id plus its start time, so a saved sender can later be checked
 * against the running process even after the id has been reused.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Calletec.Infrastructure.Cloud
{
    public sealed record CalletecCloudInputSender(int ProcessId, DateTimeOffset ProcessStartedAt)
    {
        // A process id can be reused; the start time tells a later process apart.
        private static readonly TimeSpan SameStart = TimeSpan.FromSeconds(1);

        public static CalletecCloudInputSender Current()
        {
            using var process = Process.GetCurrentProcess();
            var id = process.Id;
            var startTime = process.StartTime;
            return new CalletecCloudInputSender(id, startTime.ToUniversalTime());
        }

        public bool IsAlive()
        {
            Process process;
            try
            {
                process = Process.GetProcessById(ProcessId);
            }
            catch (ArgumentException)
            {
                // No process with that id means the sender is gone.
                return false;
            }

            using (process)
            {
                try
                {
                    // Start times within one second count as the same process: stored 12:00:00.4
                    // against found 12:00:01.2 differ by 0.8 s, so it is alive; a 1.5 s gap means
                    // a different process.
                    return !process.HasExited &&
                        (process.StartTime.ToUniversalTime() - ProcessStartedAt.UtcDateTime).Duration() <= SameStart;
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
                {
                    // The process can't be inspected; count it as alive.
                    return true;
                }
            }
        }
    }
}
