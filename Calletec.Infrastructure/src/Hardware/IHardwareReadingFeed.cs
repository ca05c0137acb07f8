/*
 * Read-only access to the device's current telemetry sample.
 */
namespace Calletec.Infrastructure.Hardware;

/// <summary>
/// The current hardware reading of this device.
/// </summary>
public interface IHardwareReadingFeed
{
    SystemTelemetrySample Current { get; }
}
