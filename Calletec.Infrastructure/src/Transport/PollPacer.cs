/*
 * One backend's shared budget of status requests: every poll reserves the next free slot, spaced
 * by the remote's minimum request spacing, so any number of watches together never poll faster
 * than the service allows. A rate-limit answer pushes every later slot back by the delay the
 * service asked for.
 */
using Calletec.Core.Cloud;

namespace Calletec.Infrastructure.Transport;

public sealed class PollPacer
{
    private readonly TimeProvider _clock;
    private readonly TimeSpan _spacing;
    private readonly Lock _gate = new();
    private DateTimeOffset _next = DateTimeOffset.MinValue;

    public PollPacer(TimeProvider? clock = null, TimeSpan? spacing = null)
    {
        _clock = clock ?? TimeProvider.System;
        _spacing = spacing ?? RemotePollPolicy.MinimumRequestSpacing;
    }

    /// <summary>Books the next slot and says how long to wait for it (zero when it is now).</summary>
    public TimeSpan Reserve()
    {
        using (_gate.EnterScope())
        {
            var now = _clock.GetUtcNow();
            var slot = _next > now ? _next : now;
            _next = slot + _spacing;
            return slot - now;
        }
    }

    /// <summary>No slot before <paramref name="retryAfter"/> from now.</summary>
    public void Defer(TimeSpan retryAfter)
    {
        using (_gate.EnterScope())
        {
            var until = _clock.GetUtcNow() + retryAfter;
            if (until > _next)
            {
                _next = until;
            }
        }
    }
}
