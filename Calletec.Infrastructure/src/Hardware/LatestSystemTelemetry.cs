/*
 * The newest load reading the sampling loop published, for readers that must not sample the
 * hardware themselves. Empty until the first publish.
 */
namespace Calletec.Infrastructure.Hardware;

public sealed class LatestSystemTelemetry : ILatestSystemTelemetry
{
    private SystemTelemetrySample _latest = SystemTelemetrySample.Empty;

    public SystemTelemetrySample Latest => Volatile.Read(ref _latest);

    public void Publish(SystemTelemetrySample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);
        Volatile.Write(ref _latest, sample);
    }
}
