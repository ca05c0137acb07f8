/*
 * CPU time query that reports success and yields idle, kernel and user times as unsigned counts.
 */
namespace Calletec.Infrastructure.Hardware;

/// <summary>
/// Reads the system's idle, kernel and user CPU times from the operating system.
/// </summary>
internal interface ICpuTimesSource
{
    bool TryGetTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);
}
