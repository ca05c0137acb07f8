namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// The safe presence of a signed-in Hostinger OAuth account: whether one is set, its short redacted
/// fingerprint, and a description that never divulges the access or refresh token itself.
/// </summary>
public readonly record struct HostingerOAuthTokenPresence(bool IsSet, string Fingerprint, string Description);
