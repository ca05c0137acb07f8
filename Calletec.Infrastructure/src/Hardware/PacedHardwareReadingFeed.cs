/*
 * The reading behind the CPU/GPU rings and the paced readout. While the sampling loop publishes,
 * the feed hands on its newest reading; when nothing has been published for a pace and a sampler
 * is at hand, it asks the sampler once in the background, so a reader never waits on the
 * hardware and at most one read is in flight.
 */
namespace Calletec.Infrastructure.Hardware;

public sealed class PacedHardwareReadingFeed : IHardwareReadingFeed
{
    public static readonly TimeSpan Pace = TimeSpan.FromSeconds(2);

    private readonly ISystemTelemetrySampler? _sampler;
    private readonly ILatestSystemTelemetry _latest;
    private readonly TimeProvider _clock;
    private SystemTelemetrySample? _seen;
    private DateTimeOffset _seenAt;
    private int _reading;

    public PacedHardwareReadingFeed(ISystemTelemetrySampler? sampler, ILatestSystemTelemetry latest, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(latest);
        _sampler = sampler;
        _latest = latest;
        _clock = clock ?? TimeProvider.System;
        _seenAt = _clock.GetUtcNow();
    }

    public SystemTelemetrySample Current
    {
        get
        {
            var latest = _latest.Latest;
            var now = _clock.GetUtcNow();
            if (!ReferenceEquals(latest, _seen))
            {
                _seen = latest;
                _seenAt = now;
            }
            else if (_sampler is not null && now - _seenAt >= Pace && Interlocked.Exchange(ref _reading, 1) == 0)
            {
                _seenAt = now;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        _latest.Publish(await _sampler.SampleAsync().ConfigureAwait(false));
                    }
                    catch (Exception)
                    {
                        // An unreadable moment leaves the last reading standing.
                    }
                    finally
                    {
                        Volatile.Write(ref _reading, 0);
                    }
                });
            }

            return latest;
        }
    }
}
