#nullable enable

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// The tally over a run of calibration images: the availability counts and the seats left
/// without a baseline.
/// </summary>
/// <seealso cref="CraftCalibrationPlanner"/>
/// <seealso cref="CraftAvailabilitySet"/>
public sealed record CraftCalibrationTally(
    CraftAvailabilitySet Availability,
    IReadOnlyList<int> SeatsWithNoBaseline);
