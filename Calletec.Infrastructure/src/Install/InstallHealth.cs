namespace Calletec.Infrastructure.Install;

/// <summary>
/// What the facts of an installation say about it — and about nothing else.
/// </summary>
public enum InstallHealth
{
    /// <summary>Under <c>setup/</c>: the signed code, the read-only tree and the marker all hold.</summary>
    Whole,

    /// <summary>
    /// The installation is there but could not vouch for itself. Repair is the
    /// remedy.
    /// </summary>
    Broken
}
