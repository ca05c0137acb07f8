/*
 * Holds one latest sample: Publish replaces it, and Latest returns whatever was published last.
 */
namespace Calletec.Infrastructure.Hardware;

/// <summary>
/// The latest telemetry sample of this device.
/// </summary>
public interface ILatestSystemTelemetry
{
    SystemTelemetrySample Latest { get; }

    /// <summary>
    /// Publishes a new sample as the latest one.
    /// </summary>
    void Publish(SystemTelemetrySample sample);
}
