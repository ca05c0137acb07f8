namespace Calletec.Runtime.Manifest;

/// <summary>
/// A package left out on one platform, with the index that supplies its replacement there and why.
/// </summary>
public sealed record PlatformSkip(
    string Package,
    RuntimePlatform Platform,
    Uri ReplacementIndex,
    string Reason);
