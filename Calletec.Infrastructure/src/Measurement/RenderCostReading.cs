/*
 * Carries the result of one reading of the render-cost store: a summary per accumulated bucket,
 * grouped per render class into first-frame and marginal halves, plus a count of lines that could
 * not be read. The store builds these records fresh on each read, and For looks up one class
 * without the caller touching the dictionary.
 */
using Calletec.Core.Rendering;

namespace Calletec.Infrastructure.Measurement;

/// <summary>
/// The mean render seconds of one accumulated bucket over every sample the app measured.
/// </summary>
/// <param name="Samples">How many readable measured samples the bucket averaged.</param>
/// <param name="MeanSeconds">The arithmetic mean, in seconds.</param>
/// <param name="MinSeconds">The fastest measured sample.</param>
/// <param name="MaxSeconds">The slowest measured sample.</param>
/// <param name="NewestUtc">
/// When the newest readable sample was observed (<see cref="DateTimeOffset.MinValue"/> when the
/// bucket held only undated lines).
/// </param>
public sealed record RenderCostSummary(
    int Samples, double MeanSeconds, double MinSeconds, double MaxSeconds, DateTimeOffset NewestUtc);

/// <summary>The two halves one render class has been measured at, independently.</summary>
/// <param name="FirstFrame">The <see cref="RenderCostKind.FirstFrame"/> mean, or <c>null</c>.</param>
/// <param name="Marginal">The <see cref="RenderCostKind.Marginal"/> mean, or <c>null</c>.</param>
public sealed record RenderCostForClass(RenderCostSummary? FirstFrame, RenderCostSummary? Marginal);

/// <summary>The accumulated render-cost measurements read from the store.</summary>
/// <param name="Measured">
/// One entry per MEASURED render class, each half present or absent on its own. Classes with no
/// measurement are absent — not assumed from a neighbour and not assumed from a class table.
/// </param>
/// <param name="UnreadableLines">How many lines could not be read as a sample.</param>
public sealed record RenderCostReading(
    IReadOnlyDictionary<RenderCostClass, RenderCostForClass> Measured,
    int UnreadableLines)
{
    /// <summary>The measurements for one class (both halves read independently), or <c>null</c>.</summary>
    /// <param name="renderClass">The class.</param>
    /// <returns>Its entry in <see cref="Measured"/>, or <c>null</c> when never measured.</returns>
    public RenderCostForClass? For(RenderCostClass renderClass)
    {
        ArgumentNullException.ThrowIfNull(renderClass);
        // A class missing from Measured yields null rather than an entry with two null halves. An
        // entry built by the store always has at least one non-null half, because only classes
        // that accumulated a sample get a key.
        return Measured.TryGetValue(renderClass, out var forClass) ? forClass : null;
    }
}
