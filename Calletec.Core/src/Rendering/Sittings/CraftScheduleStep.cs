/*
 * Pairs a scheduled brief with its schedule state and an optional Stop text.
 */
namespace Calletec.Core.Rendering.Sittings;

public sealed record CraftScheduleStep(CraftScheduledBrief Brief, CraftScheduleState State, string? Stop);
