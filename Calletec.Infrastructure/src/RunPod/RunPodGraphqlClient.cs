/*
 * Holds a catalogue reading as per-pool quotes, each listing its eligible cards with memory,
 * price, availability and optional per-data-centre stock. The reading and each quote carry a fetch
 * time and report their age against a supplied TimeProvider so callers can judge staleness, and
 * pools are looked up by name case-insensitively.
 */
using Calletec.Infrastructure.RunPod.Model;
namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// What the catalogue read: one quote per pool, and when the catalogue was fetched.
/// </summary>
/// <param name="FetchedAt">When the catalogue was fetched.</param>
/// <param name="Pools">One quote per pool in the reading.</param>
public sealed record GpuCatalogueReading(
    DateTimeOffset FetchedAt,
    IReadOnlyList<GpuPoolQuote> Pools)
{
    /// <summary>
    /// Age is measured against the supplied clock rather than the system clock, so callers and
    /// tests decide what now is.
    /// </summary>
    public TimeSpan Age(TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        var age = clock.GetUtcNow() - FetchedAt;
        // A fetch time later than the clock's now, as under clock skew, reports zero age rather
        // than a negative span.
        return age < TimeSpan.Zero ? TimeSpan.Zero : age;
    }

    /// <summary>The quote for a pool by name, if it was in the reading.</summary>
    public GpuPoolQuote? Quote(string pool)
    {
        // Blank names throw, and the name is not trimmed, so " A100" does not match a quote for
        // "A100".
        ArgumentException.ThrowIfNullOrWhiteSpace(pool);
        // A linear scan returns the first case-insensitive match, or null when no quote has that
        // name.
        foreach (var quote in Pools)
            if (string.Equals(quote.Pool, pool, StringComparison.OrdinalIgnoreCase))
                return quote;
        return null;
    }
}

/// <summary>
/// What one pool could cost — every card eligible for it.
/// <para><see cref="FetchedAt"/> is stamped when the catalogue arrived; <see cref="Age"/> says
/// how old that answer is.</para>
/// </summary>
/// <param name="Pool">The pool's name.</param>
/// <param name="EligibleCards">Every eligible card.</param>
/// <param name="ServerlessPricePerHour">The pool's serverless hourly price, if known.</param>
/// <param name="Availability">The pool's availability.</param>
/// <param name="Measurement">The pool's measurement.</param>
/// <param name="FetchedAt">When the catalogue was fetched.</param>
public sealed record GpuPoolQuote(
    string Pool,
    IReadOnlyList<GpuPoolMember> EligibleCards,
    decimal? ServerlessPricePerHour,
    RunPodAvailability Availability,
    GpuPoolMeasurement Measurement,
    DateTimeOffset FetchedAt)
{
    /// <summary>
    /// Same clamped age as the reading's, but taken from this quote's own stamp.
    /// </summary>
    public TimeSpan Age(TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        var age = clock.GetUtcNow() - FetchedAt;
        return age < TimeSpan.Zero ? TimeSpan.Zero : age;
    }
}

/// <summary>
/// One card a pool admits, with its memory, price, availability and per-data-centre stock.
/// </summary>
public sealed record GpuPoolMember(
    string Id,
    string Name,
    int MemoryGb,
    decimal? ServerlessPricePerHour,
    RunPodAvailability Availability,
    IReadOnlyList<RunPodDataCenterStock>? DataCenters = null);
