/*
 * The platform the runtime is installed for: this host, as the runtime's planner names it.
 */
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Provisioning;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>The platform the tools are installed for.</summary>
public sealed record TargetPlatform(RuntimePlatform Host)
{
    /// <summary>This machine.</summary>
    public static TargetPlatform Detect() => new(UvPlanner.HostPlatform);
}
