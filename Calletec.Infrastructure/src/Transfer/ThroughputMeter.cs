namespace Calletec.Infrastructure.Transfer;

/// <summary>
/// How fast the link has moved bytes lately: a running average over recorded transfers, weighted
/// toward the newest.
/// </summary>
public sealed class ThroughputMeter
{
    private const double NewestWeight = 0.3;

    private readonly Lock _gate = new();
    private double? _bytesPerSecond;

    /// <summary>Bytes per second, or null before anything has been recorded.</summary>
    public double? BytesPerSecond
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _bytesPerSecond;
            }
        }
    }

    public void Record(long bytes, TimeSpan elapsed)
    {
        if (bytes <= 0 || elapsed <= TimeSpan.Zero)
        {
            return;
        }

        var rate = bytes / elapsed.TotalSeconds;
        using (_gate.EnterScope())
        {
            _bytesPerSecond = _bytesPerSecond is { } previous ? previous + (NewestWeight * (rate - previous)) : rate;
        }
    }
}
