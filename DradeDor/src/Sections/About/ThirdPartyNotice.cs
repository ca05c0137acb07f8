/*
 * Instances with identical component, licence and note strings compare equal and hash alike.
 */
namespace DradeDor.Sections.About;

public sealed record ThirdPartyNotice(string Component, string Licence, string Note);
