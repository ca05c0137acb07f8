/*
 * Counts up how long a running operation has taken and tells its owner when to redraw. The owner's
 * onTick callback fires once at Start, then once a second from a timer made by the given
 * TimeProvider, and once more at Stop. The owner then reads Text, which is null after Stop. Text
 * is computed from the stored start time and the provider's current time under _sync, so no stored
 * string can go stale. Start and Stop swap the timer under _sync and dispose it outside the lock.
 * A static registry of clocks on TimeProvider.System lets StopEveryRunningClock halt all of them
 * at once.
 */
using System.Globalization;
using System.Text;

namespace DradeDor.Motion;

/// <summary>
/// The elapsed line of a running operation: what has been going on so long,
/// counted up whole once a second and stopped the instant its moment ends.
///
/// One owner, so the readout and its clock cannot fall out of step: callers
/// start and stop the line with what they already know about their own
/// operation (starting, completing, its flow step), and the readout answers
/// between those edges.
/// </summary>
public sealed class ElapsedClock : IDisposable
{
    private readonly TimeProvider _time;
    private readonly Action _onTick;
    /// <summary>
    /// True only when the provider is the exact TimeProvider.System instance. Clocks on any other
    /// provider never join the static registry, so StopEveryRunningClock leaves them alone.
    /// </summary>
    private readonly bool _systemClock;
    /// <summary>
    /// Null exactly when the clock is stopped. Start and Stop always set this together with
    /// _running.
    /// </summary>
    private DateTimeOffset? _startedUtc;
    private ITimer? _timer;
    private bool _running;
    private readonly object _sync = new();

    public ElapsedClock(TimeProvider time, Action onTick)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(onTick);
        _time = time;
        _onTick = onTick;
        _systemClock = ReferenceEquals(time, TimeProvider.System);
    }

    /// <summary>
    /// The current running line, null when the clock is not running. Derived
    /// from a start read once — the elapsed value reads state, never a stored
    /// string — so it answers on the background thread that ticks it and the
    /// UI that renders it alike.
    /// </summary>
    public string? Text
    {
        get
        {
            lock (_sync)
            {
                if (_startedUtc is not { } started)
                {
                    return null;
                }
                // Worked example: a start 65 seconds before the provider's current time yields "1
                // minute 5 seconds elapsed.".
                var elapsed = _time.GetUtcNow() - started;
                return Format(elapsed);
            }
        }
    }

    public void Start()
    {
        ITimer? disarmingTimer;
        lock (_sync)
        {
            // A re-entrant start disarms the previous timer before re-reading
            // the clock, so an earlier run cannot keep counting into this one.
            disarmingTimer = _timer;
            _timer = null;
            _startedUtc = _time.GetUtcNow();
            _running = true;
            // This takes RunningGate while _sync is held. StopEveryRunningClock never holds
            // RunningGate while calling Stop, so the two locks are never taken in the opposite
            // order.
            RememberRunning();
        }
        // Release the disarmed timer outside the gate.
        disarmingTimer?.Dispose();
        // Draw the first second immediately rather than a second late.
        _onTick();

        bool running;
        lock (_sync)
        {
            // Re-checked because the callback, or another thread, may have stopped the clock since
            // the first lock was released.
            running = _running;
        }
        if (!running)
        {
            return;
        }
        // The timer is created outside the gate; a Stop that landed in between
        // wins, and the fresh timer is released instead of armed.
        var launched = _time.CreateTimer(
            OnTimer, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        ITimer? replaced;
        lock (_sync)
        {
            if (!_running)
            {
                launched.Dispose();
                return;
            }
            replaced = _timer;
            _timer = launched;
        }
        replaced?.Dispose();
    }

    public void Stop()
    {
        ITimer? runTimer;
        bool wasRunning;
        lock (_sync)
        {
            // Stop is also the disarm for a re-entrant start: the next Start
            // reads the clock again, and must find the last owner's timer
            // gone — a surviving one would keep counting from that owner's
            // start (a finished operation rolling into the next one's
            // readout).
            runTimer = _timer;
            _timer = null;
            wasRunning = _running;
            _running = false;
            _startedUtc = null;
            ForgetRunning();
        }
        runTimer?.Dispose();
        // Erase the line only when it was running: a stop on an idle clock
        // must not redraw over whatever line is showing now.
        if (wasRunning)
        {
            _onTick();
        }
    }

    /// <summary>
    /// Disposing only stops the clock. There is no disposed flag, so a later Start runs again.
    /// </summary>
    public void Dispose() => Stop();

    /// <summary>
    /// Stops every system clock still running. Used at round boundaries,
    /// where no owner is about to use its clock again.
    /// </summary>
    internal static void StopEveryRunningClock()
    {
        ElapsedClock[] running;
        lock (RunningGate)
        {
            // The set is copied so each Stop, which removes its clock from the set, runs with
            // RunningGate released.
            running = [.. RunningSystemClocks];
        }
        foreach (var clock in running)
        {
            clock.Stop();
        }
    }

    /// <summary>
    /// Whole elapsed: seconds, then minutes, then hours — only the units that
    /// have accrued, so a fresh run reads "5 seconds elapsed." and an hour-long
    /// one "1 hour 2 minutes 3 seconds elapsed.".
    /// </summary>
    public static string Format(TimeSpan elapsed)
    {
        // A provider reading earlier than the start still formats, as "0 seconds elapsed.".
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }
        var parts = new List<string>(3);
        // TotalHours is truncated, so days fold into the hour count: 26 hours 5 seconds gives "26
        // hours 5 seconds elapsed.". Minutes and Seconds are the 0–59 components, and fractions of
        // a second are dropped.
        var hours = (int)elapsed.TotalHours;
        if (hours > 0)
        {
            parts.Add(Unit(hours, "hour"));
        }
        if (elapsed.Minutes > 0)
        {
            parts.Add(Unit(elapsed.Minutes, "minute"));
        }
        // Zero seconds are shown only when nothing else is. Exactly two minutes reads "2 minutes
        // elapsed.", and zero reads "0 seconds elapsed.".
        if (elapsed.Seconds > 0 || parts.Count == 0)
        {
            parts.Add(Unit(elapsed.Seconds, "second"));
        }
        const char Separator = ' ';
        var line = new StringBuilder();
        for (var i = 0; i < parts.Count; i++)
        {
            if (i > 0)
            {
                line.Append(Separator);
            }
            line.Append(parts[i]);
        }
        line.Append(" elapsed.");
        return line.ToString();
    }

    private void OnTimer(object? state)
    {
        // The window may close under a tick in flight: a stopped clock owns
        // no posted text, so the dead tick is dropped.
        lock (_sync)
        {
            // The lock is released before the callback. A Stop can still land in between, in which
            // case the callback runs once more and the owner reads a null Text.
            if (!_running)
            {
                return;
            }
        }
        // Only InvalidOperationException is caught here. Any other exception from the callback
        // leaves this method.
        try
        {
            _onTick();
        }
        catch (InvalidOperationException dropped)
        {
            // Report the dropped post on both streams and keep the process
            // alive, then drop this tick.
            Console.Error.WriteLine("[testhost leftover post dropped] ElapsedClock.OnTimer");
            Console.Error.WriteLine(dropped);
            Console.Error.Flush();
            Console.Out.WriteLine("[testhost leftover post dropped] ElapsedClock.OnTimer");
            Console.Out.WriteLine(dropped);
            Console.Out.Flush();
        }
    }

    // Only clocks on the system provider register.
    private void RememberRunning()
    {
        if (!_systemClock)
        {
            return;
        }
        lock (RunningGate)
        {
            RunningSystemClocks.Add(this);
        }
    }

    private void ForgetRunning()
    {
        if (!_systemClock)
        {
            return;
        }
        lock (RunningGate)
        {
            RunningSystemClocks.Remove(this);
        }
    }

    private static readonly object RunningGate = new();
    private static readonly HashSet<ElapsedClock> RunningSystemClocks = [];

    private static string Unit(int value, string name)
    {
        const string Separator = " ";
        const string One = "";
        const string Many = "s";
        // Every value other than 1 takes the plural, so zero reads "0 seconds".
        return $"{value.ToString(CultureInfo.InvariantCulture)}{Separator}{name}{(value == 1 ? One : Many)}";
    }
}
