/*
 * A clock interface and an anchored variant that is told about signed times it observes. There is
 * also a store that reads and writes the time anchor, and the folder it is kept in.
 * UnwritableAnchorFolder is nullable.
 */
namespace Calletec.Core.Licensing.Clock;

public interface ITrustedClock
{
    DateTimeOffset UtcNow { get; }
}

/// <summary>
/// A trusted clock anchored to signed times it has observed.
/// </summary>
public interface IAnchoredTrustedClock : ITrustedClock
{
    string? UnwritableAnchorFolder { get; }

    void ObserveSignedTime(DateTimeOffset signedUtc);
}

public interface IMonotonicTimeAnchorStore
{
    TimeAnchor? Read();

    void Write(TimeAnchor anchor);
}

public interface ITimeAnchorLocation
{
    string Folder { get; }
}
