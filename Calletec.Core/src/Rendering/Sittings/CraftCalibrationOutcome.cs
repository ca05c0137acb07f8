#nullable enable

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// What one calibration image became, read from the sitting it rendered into -- the fact the calibration
/// tally is made of.
/// </summary>
/// <remarks>
/// The record only records the outcome and interprets nothing; deciding what a kept image shows is
/// left to whoever reads it.
/// </remarks>
/// <param name="SittingId">The sitting the image rendered into, a segment of the pass.</param>
/// <param name="Index">The image's index within that sitting, which carries its seed.</param>
/// <param name="Rendered">Whether the row is a kept result rather than a recorded failure.</param>
/// <param name="Evidence">
/// Where a kept image is on the host, or the failure's own record.
/// </param>
/// <seealso cref="CraftCalibrationTally"/>
public sealed record CraftCalibrationOutcome(
    string SittingId,
    int Index,
    bool Rendered,
    string Evidence);
