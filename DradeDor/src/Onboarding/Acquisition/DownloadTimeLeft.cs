/*
 * The setup's one time-left estimate. Each Read takes every file's share (bytes done and expected,
 * whether it is arriving, whether the setup waits on it), measures how fast the bytes came since the
 * last read, smooths that rate over the readings, and answers in seconds: for everything still to
 * come, for what the setup waits on (ready to use), and for each file. No rate yet, or nothing
 * arriving, answers null rather than a guess.
 */
namespace DradeDor.Onboarding.Acquisition;

/// <summary>One reading of the estimate, in seconds; null where there is nothing honest to say.</summary>
internal sealed record DownloadTimeLeftReading(double? Everything, double? ReadyToUse, IReadOnlyDictionary<string, double> PerPart)
{
    public static DownloadTimeLeftReading None { get; } = new(null, null, new Dictionary<string, double>());

    /// <summary>The seconds left for one file; null when it has none to give.</summary>
    public double? For(string id) => PerPart.TryGetValue(id, out var seconds) ? seconds : null;
}

/// <summary>Estimates the time left from the bytes that arrive between readings.</summary>
internal sealed class DownloadTimeLeft(TimeProvider time)
{
    /// <summary>How much a new rate measurement weighs against the rate so far.</summary>
    private const double Smoothing = 0.3;

    private readonly TimeProvider _time = time ?? throw new ArgumentNullException(nameof(time));
    private long? _lastTimestamp;
    private long _lastDone;
    private double? _bytesPerSecond;

    public DownloadTimeLeftReading Read(IReadOnlyList<DownloadTimeLeftPart> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        var now = _time.GetTimestamp();
        var done = parts.Sum(part => Math.Clamp(part.Done, 0, Math.Max(part.Total, 0)));
        var arriving = parts.Any(part => part.Arriving && part.Done < part.Total);

        if (_lastTimestamp is { } last && done >= _lastDone)
        {
            var seconds = _time.GetElapsedTime(last, now).TotalSeconds;
            if (seconds > 0 && arriving)
            {
                var measured = (done - _lastDone) / seconds;
                _bytesPerSecond = _bytesPerSecond is { } rate ? rate + (Smoothing * (measured - rate)) : measured;
            }
        }

        _lastTimestamp = now;
        _lastDone = done;

        if (!arriving || _bytesPerSecond is not { } perSecond || perSecond <= 0)
        {
            return DownloadTimeLeftReading.None;
        }

        var perPart = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var part in parts)
        {
            if (part.Done < part.Total)
            {
                perPart[part.Id] = (part.Total - part.Done) / perSecond;
            }
        }

        var everything = parts.Sum(part => Math.Max(part.Total - part.Done, 0)) / perSecond;
        var waited = parts.Where(part => part.SetupWaits).Sum(part => Math.Max(part.Total - part.Done, 0)) / perSecond;
        return new DownloadTimeLeftReading(everything, waited, perPart);
    }
}
