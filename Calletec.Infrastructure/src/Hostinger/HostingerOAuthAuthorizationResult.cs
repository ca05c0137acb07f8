namespace Calletec.Infrastructure.Hostinger;

/// <summary>What the sign-in page sent back to the loopback callback: the code and the state it was asked with.</summary>
public sealed record HostingerOAuthAuthorizationResult(string Code, string State);
