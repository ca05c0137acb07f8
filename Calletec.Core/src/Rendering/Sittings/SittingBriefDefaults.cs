namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// What a brief is offered with before anyone has decided: the sitting it
/// belongs to and that sitting's render settings.
/// </summary>
public sealed record SittingBriefDefaults(string SittingId, RenderSettings Settings);
