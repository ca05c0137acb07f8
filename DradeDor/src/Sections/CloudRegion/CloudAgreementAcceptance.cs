namespace DradeDor.Sections.CloudRegion;

/// <summary>
/// An owner's acceptance of the Calletec Cloud agreement for one likeness: which wording was
/// accepted, when, and by which Calletec Cloud account.
/// </summary>
/// <param name="WordingVersion">The version of the agreement's wording that was accepted.</param>
/// <param name="AcceptedAt">When it was accepted.</param>
/// <param name="AccountId">The Calletec Cloud account that accepted it.</param>
public sealed record CloudAgreementAcceptance(string WordingVersion, DateTimeOffset AcceptedAt, string AccountId);
