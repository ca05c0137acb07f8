namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// One stratum and the weight it carries.
/// </summary>
public sealed record CraftStratumWeight(string StratumId, double Weight);
