namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// A schedule whose wording has been through <see cref="CraftPromptWriter"/>: the sittings
/// a whole owner-set vocabulary yields, the redraws it took, the sittings it could not give
/// and the reason drawing stopped.
/// </summary>
/// <remarks>
/// A redraw is not a drop, and this record keeps the two apart on purpose. <see cref="Rewritten"/>
/// lists every candidate the filters refused; the briefs in <see cref="Briefs"/> are the
/// sittings the run will submit, in their original order, and each carries the wording the
/// filters passed.
/// </remarks>
/// <param name="Briefs">Composed briefs in schedule order; the first sitting is first.</param>
/// <param name="Rewritten">Every candidate a filter refused, in the order it was tried.</param>
/// <param name="Dropped">
/// Drawn sittings that used up every attempt without producing a brief.
/// </param>
/// <param name="Stop">The reason drawing stopped.</param>
public sealed record CraftComposedPlan(
    IReadOnlyList<CraftComposedBrief> Briefs,
    IReadOnlyList<CraftPromptRefusal> Rewritten,
    int Dropped,
    string? Stop);
