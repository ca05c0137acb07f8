/*
 * Pairs an optional likeness id with an unreadable flag; both presets carry no id.
 */
namespace Calletec.Infrastructure.Consent;

internal readonly record struct LikenessEvidence(string? Id, bool IsUnreadable)
{
    public static LikenessEvidence Unnamed => new(null, false);

    public static LikenessEvidence Unreadable => new(null, true);
}
