namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// One brief a sitting cannot plan, and why.
/// </summary>
/// <remarks>
/// <see cref="Index"/> is the number a scene carries on the plan; <see cref="Ordinal"/>
/// is where the brief sat in the list the sitting began with, counted from one. The two
/// agree until a numbering starts at a number other than one, and <see cref="Reason"/>
/// names both.
/// </remarks>
public sealed record SceneBriefFault(
    int Index,
    int Ordinal,
    SceneBriefFaultKind Kind,
    string Reason);
