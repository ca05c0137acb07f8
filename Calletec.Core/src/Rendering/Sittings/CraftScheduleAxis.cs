/*
 * Describes one schedule axis: its id, its stratum unit, its cardinality and its strata.
 */
using System.Collections.Generic;

namespace Calletec.Core.Rendering.Sittings;

public sealed record CraftScheduleAxis(
    string AxisId,
    CraftStratumKind Unit,
    CraftCardinality Cardinality,
    IReadOnlyList<CraftScheduleStratum> Strata);
