/*
 * Paces a download to Percent of the fastest one-second throughput seen, using an allowance that
 * refills over time. Account measures the current window, raises the peak when the window is
 * valid, then charges the piece against the allowance and returns any time owed. ThrottleAsync
 * waits out that time on the same clock. All state is kept under one lock, so concurrent callers
 * are serialised.
 */
using System.Net.Http.Headers;

namespace Calletec.Infrastructure.Models;

/// <summary>
/// Slows the download loop toward an operator's target percentage of what the connection
/// has shown it can do.
/// </summary>
/// <remarks>
/// <para>
/// The ceiling is observed rather than configured: it is the fastest one-second window seen
/// so far. A window of two seconds or more is not counted, because that is the machine
/// stopping rather than a measurement of its ceiling.
/// </para>
/// <para>
/// The ceiling only ever moves up: once slowed, the download observes the slowed rate, and a
/// ceiling that followed it down would drag itself lower and lower. So the peak since this
/// download began persists across a target change, and pacing measures against it.
/// </para>
/// <para>
/// <see cref="Percent"/> is read afresh on every call, so the operator can change it mid-pull.
/// A raised target does not take effect at once: the pauses already owed still elapse, which
/// the operator sees as the download staying slow for a moment.
/// </para>
/// <para>
/// Until a first window has been measured there is no ceiling, so the first second counts
/// bytes but never pauses.
/// </para>
/// </remarks>
public sealed class BandwidthThrottle : IDownloadThrottle
{
    /// <summary>
    /// Percent is clamped between this and 100, so an assignment of 0 becomes 10 and 150 becomes
    /// 100.
    /// </summary>
    public const int MinimumPercent = 10;

    private const double RateWindowSeconds = 1;

    /// <summary>What an allowance may accumulate to: a momentary gap is served out of what
    /// had already passed, but never seconds of it.</summary>
    private const double BurstSeconds = 0.5;

    private readonly TimeProvider _time;
    private readonly object _gate = new();

    /// <summary>
    /// At 100, Account never pauses and only measures the peak.
    /// </summary>
    private int _percent = 100;
    private double _peakBytesPerSecond;
    private long _windowBytes;
    private DateTimeOffset _windowStart;

    // How far below the target the stream is, in bytes. Carrying it across windows is what
    // lets an average mean anything over a transfer measured in whole packets.
    private double _allowanceBytes;
    /// <summary>
    /// When the allowance was last credited; every call moves it to now, whether or not it is
    /// pacing.
    /// </summary>
    private DateTimeOffset _lastRefill;

    public BandwidthThrottle(TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);

        _time = timeProvider;
        // The first window starts at construction, so time before the first piece counts toward
        // it.
        _windowStart = _time.GetUtcNow();
        _lastRefill = _windowStart;
    }

    /// <summary>The share of the measured ceiling to stay under, clamped on assignment.</summary>
    public int Percent
    {
        get { lock (_gate) { return _percent; } }
        set { lock (_gate) { _percent = Math.Clamp(value, MinimumPercent, 100); } }
    }

    /// <summary>The fastest window observed so far, in bytes per second.</summary>
    public double PeakBytesPerSecond
    {
        get { lock (_gate) { return _peakBytesPerSecond; } }
    }

    /// <summary>Accounts for a piece and pauses when the stream owes it time.</summary>
    /// <remarks>This call completes immediately at 100% apart from the clock reads.</remarks>
    public async Task ThrottleAsync(int bytes, CancellationToken cancellationToken)
    {
        var pause = Account(bytes);
        if (pause > TimeSpan.Zero)
        {
            // Waits on the injected clock, so a controlled TimeProvider decides when it ends;
            // cancellation ends the wait with an exception.
            await Task.Delay(pause, _time, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Accounts for a piece and reports how long it is owed, without waiting.</summary>
    /// <remarks>
    /// Lets a caller wait for the pause under a cancellation of its own choosing.
    /// </remarks>
    public TimeSpan Account(int bytes)
    {
        lock (_gate)
        {
            var now = _time.GetUtcNow();

            // The peak is read under the percentage in force while that bandwidth was owed,
            // so a target raised an instant ago does not judge a window still clocking the
            // old rate.
            var pacing = _percent < 100 && _peakBytesPerSecond > 0;

            var window = now - _windowStart;
            var seconds = window.TotalSeconds;
            if (seconds >= RateWindowSeconds)
            {
                // For example, 3 MB in a 1.5-second window gives a 2 MB/s candidate; windows with
                // no bytes are skipped too.
                if (seconds < 2 * RateWindowSeconds && _windowBytes > 0)
                {
                    // Two seconds or more is the machine stopping rather than a measurement
                    // of its ceiling: a hibernation or debugger pause would land here as one
                    // absurd window, because the pause counts as waiting rather than work.
                    _peakBytesPerSecond = Math.Max(_peakBytesPerSecond, _windowBytes / seconds);
                }

                // Even a discarded long window resets here, so measurement resumes cleanly
                // afterwards.
                _windowBytes = 0;
                _windowStart = now;
            }

            // The current piece counts toward the new window, not the one just closed.
            _windowBytes += bytes;

            if (!pacing)
            {
                // No pause to owe, even one carried from a higher target: holding that
                // against a download that is no longer paced would only slow a retry down.
                _lastRefill = now;
                _allowanceBytes = 0;
                return TimeSpan.Zero;
            }

            // For example, a 10 MB/s peak at 50% allows 5 MB/s, and BurstSeconds caps the
            // allowance at 2.5 MB.
            var allowedRate = _peakBytesPerSecond * _percent / 100;
            var earned = (now - _lastRefill).TotalSeconds * allowedRate;
            _lastRefill = now;
            // The cap applies before the piece is charged, so the allowance can go negative but
            // never exceeds half a second of the allowed rate.
            _allowanceBytes = Math.Min(_allowanceBytes + earned, allowedRate * BurstSeconds);
            _allowanceBytes -= bytes;

            // Continuing the example: starting at 0, 0.2 seconds earns 1 MB, a 2 MB piece leaves
            // -1 MB, and the pause owed is 1 / 5 = 0.2 seconds; the debt carries into the next
            // call.
            if (_allowanceBytes >= 0)
            {
                return TimeSpan.Zero;
            }

            // _allowanceBytes is negative here, so this is the positive time owed for what
            // is short.
            return TimeSpan.FromSeconds(-_allowanceBytes / allowedRate);
        }
    }
}
