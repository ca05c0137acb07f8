/*
 * Fixed idle-timeout bounds and a teardown retry delay. The five-minute default lies between the
 * one-second minimum and the one-hour maximum.
 */
namespace Calletec.Infrastructure.Hostinger;

public static class HostingerLimits
{
    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan MinimumIdleTimeout = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan MaximumIdleTimeout = TimeSpan.FromHours(1);
    public static readonly TimeSpan TeardownRetryDelay = TimeSpan.FromMinutes(1);
}
