/*
 * The latest trusted time seen so far. The anchored clock never reads a time before it, so
 * turning the computer's clock back does not turn back the licence window.
 */
namespace Calletec.Core.Licensing.Clock;

/// <summary>The latest trusted time seen.</summary>
public sealed record TimeAnchor(DateTimeOffset MaxSeenUtc);
