/*
 * The time licence checks run on. It never reads earlier than the latest time it has seen (kept in
 * every anchor store, so winding the system clock back does not revive an ended licence), and it
 * moves its floor forward each time it is read or shown a signed time. A store whose folder cannot
 * be written is named in UnwritableAnchorFolder, so the gate can refuse to rely on a floor it could
 * not keep.
 */
using Calletec.Core.Licensing.Clock;

namespace Calletec.Infrastructure.Licensing;

public sealed class TamperEvidentClock : IAnchoredTrustedClock
{
    private readonly TimeProvider _time;
    private readonly IReadOnlyList<IMonotonicTimeAnchorStore> _stores;
    private readonly Lock _gate = new();
    private DateTimeOffset? _floor;
    private string? _unwritable;

    public TamperEvidentClock(TimeProvider time, IEnumerable<IMonotonicTimeAnchorStore> stores)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(stores);
        _time = time;
        _stores = stores.ToArray();
    }

    public string? UnwritableAnchorFolder
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _unwritable;
            }
        }
    }

    public DateTimeOffset UtcNow
    {
        get
        {
            using (_gate.EnterScope())
            {
                var floor = Floor();
                var now = _time.GetUtcNow();
                var trusted = now > floor ? now : floor;
                Raise(trusted);
                return trusted;
            }
        }
    }

    public void ObserveSignedTime(DateTimeOffset signedUtc)
    {
        using (_gate.EnterScope())
        {
            if (signedUtc > Floor())
            {
                Raise(signedUtc);
            }
        }
    }

    private DateTimeOffset Floor()
    {
        if (_floor is { } known)
        {
            return known;
        }

        var floor = DateTimeOffset.MinValue;
        foreach (var store in _stores)
        {
            try
            {
                if (store.Read() is { } anchor && anchor.MaxSeenUtc > floor)
                {
                    floor = anchor.MaxSeenUtc;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable anchor holds no floor; the others still do.
            }
        }

        _floor = floor;
        return floor;
    }

    private void Raise(DateTimeOffset to)
    {
        _floor = to;
        string? unwritable = null;
        foreach (var store in _stores)
        {
            try
            {
                store.Write(new TimeAnchor(to));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                unwritable ??= (store as ITimeAnchorLocation)?.Folder ?? string.Empty;
            }
        }

        _unwritable = unwritable;
    }
}
