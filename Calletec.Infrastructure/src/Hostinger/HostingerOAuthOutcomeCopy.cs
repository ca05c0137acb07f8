namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// The fixed, owner-readable line shown once Hostinger has been reached,
/// and once its credential has been removed.
///
/// This is deliberately narrower than a remote-account result. <c>Connected</c>
/// means this computer holds one of Hostinger's two independent credentials.
/// Provider readiness additionally needs the account API key used to address the
/// VM, an SSH public key on that VM, a verified install state, and the owner's
/// deliberate run-leg action. Reporting completion of those through this type
/// would present "connected" as "ready", which the milestone forbids.
/// </summary>
public static class HostingerOAuthOutcomeCopy
{
    /// <summary>The fixed line once this computer holds Hostinger's credential.</summary>
    public const string Connected =
        "Hostinger is connected. You can choose it for rented runs when it appears in the picker.";

    /// <summary>The fixed line once this computer no longer holds the credential.</summary>
    public const string Disconnected =
        "Hostinger is disconnected on this computer. Connect again before choosing it for rented runs.";
}
