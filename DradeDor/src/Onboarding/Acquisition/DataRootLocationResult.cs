namespace DradeDor.Onboarding.Acquisition;

/// <remarks>
///   A refused pick reports the root that stays in place rather than none at all.
/// </remarks>
public sealed record DataRootLocationResult(bool Accepted, string Root, string? Refusal = null);
