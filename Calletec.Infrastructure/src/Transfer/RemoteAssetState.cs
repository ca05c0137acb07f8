namespace Calletec.Infrastructure.Transfer;

/// <summary>
/// What a store says of an object: whether it is there, its length, and the SHA-256 the store can
/// state (null when it cannot, in which case the object cannot be verified from here).
/// </summary>
public sealed record RemoteAssetState(bool Exists, long Length, string? Sha256)
{
    public static RemoteAssetState Absent { get; } = new(false, 0, null);
}
