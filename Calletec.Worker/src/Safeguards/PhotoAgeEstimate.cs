/*
 * What one age estimation gave back: a reading per photograph asked about, in the asked order.
 */
using Calletec.Core.Safeguards;

namespace Calletec.Worker.Safeguards;

/// <summary>The estimator's readings, one per photograph it was given.</summary>
public sealed record PhotoAgeEstimate(IReadOnlyList<PhotoAgeReading> Readings);
