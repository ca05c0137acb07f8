/*
 * The sampling loop's sampler as the platform sees it: every reading it takes of the pinned card
 * is also published to ILatestSystemTelemetry, so the one loop feeds every reader. Per-adapter
 * rows publish the pinned card's row (the first row when no card is pinned).
 */
namespace Calletec.Infrastructure.Hardware;

public sealed class PublishingSystemTelemetrySampler : ISystemTelemetrySampler
{
    private readonly ISystemTelemetrySampler _inner;
    private readonly ILatestSystemTelemetry _latest;
    private readonly Func<int?>? _pinnedGpuIndex;

    public PublishingSystemTelemetrySampler(
        ISystemTelemetrySampler inner,
        ILatestSystemTelemetry latest,
        Func<int?>? pinnedGpuIndex = null)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(latest);
        _inner = inner;
        _latest = latest;
        _pinnedGpuIndex = pinnedGpuIndex;
    }

    public async Task<SystemTelemetrySample> SampleAsync(CancellationToken cancellationToken = default)
    {
        var sample = await _inner.SampleAsync(cancellationToken).ConfigureAwait(false);
        _latest.Publish(sample);
        return sample;
    }

    public async Task<IReadOnlyList<(int AdapterIndex, SystemTelemetrySample Sample)>> SampleLocalAdaptersAsync(
        CancellationToken cancellationToken = default)
    {
        var rows = await _inner.SampleLocalAdaptersAsync(cancellationToken).ConfigureAwait(false);
        var pinned = _pinnedGpuIndex?.Invoke();
        var row = rows.FirstOrDefault(r => pinned is null || r.AdapterIndex == pinned);
        if (row.Sample is not null)
            _latest.Publish(row.Sample);
        return rows;
    }
}
