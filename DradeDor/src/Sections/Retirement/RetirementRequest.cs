using Calletec.Core.Lifecycle;

namespace DradeDor.Sections.Retirement;

/// <summary>
/// Everything <c>DeleteLikenessAsync</c> needs, resolved on the UI thread from the
/// directory rows, the lifecycle and the file service before any work is handed to a pool thread,
/// where the live library is not safe to touch.
/// </summary>
public sealed record RetirementRequest(
    string Id,
    string Name,
    LikenessLifecycle Lifecycle,
    IReadOnlyList<string> Paths);

/// <summary>
/// What a deletion did. Deletion is one honest question, one deletion, and one saying what it
/// did; the <paramref name="Verified"/> and <paramref name="CeremonyEarned"/> marks are how the
/// copy knows which sentences apply.
/// </summary>
public sealed record RetirementOutcome(
    string Id,
    bool Verified,
    bool CeremonyEarned,
    IReadOnlyList<string> DeletedPaths,
    LikenessLifecycle Lifecycle);
