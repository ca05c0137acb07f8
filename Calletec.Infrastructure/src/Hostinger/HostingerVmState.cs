namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// Hostinger's VM power states as the vendor API surfaces them. The catch-all
/// stands for any value NZ does not distinguish. The start/delete eligibility
/// decision needs more than a two-value running/not model.
/// </summary>
public enum HostingerVmState
{
    /// <summary>State is unknown or empty.</summary>
    Unknown,

    /// <summary>VM is powered on and reachable.</summary>
    Running,

    /// <summary>VM is powered off.</summary>
    Stopped,

    /// <summary>VM is powering on. Not safe for start/delete decisions.</summary>
    Starting,

    /// <summary>VM is powering off. Not safe for start/delete decisions.</summary>
    Stopping
}
