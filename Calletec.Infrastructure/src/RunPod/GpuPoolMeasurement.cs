namespace Calletec.Infrastructure.RunPod;

/// <summary>How a pool's quote was come by: measured from its listed cards, or not measured at all.</summary>
public enum GpuPoolMeasurement
{
    Unmeasured,
    Measured,
}
