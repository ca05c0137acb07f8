namespace Calletec.Infrastructure.Transfer;

/// <summary>
/// The single remote model the transfer service writes against, whatever reaches it:
/// the SSH endpoint of the active target (rented capacity and the owned dev box in one), or
/// local directories together with a pod-reachable relay. Transports behave identically,
/// differing only in how bytes reach the remote side — so the service's resume arithmetic and
/// its tolerance of truncated, replaced, or vanished remote bytes are exercised once, across
/// whichever transport a caller supplies, rather than re-derived in each.
/// </summary>
public interface IAssetTransport
{
    /// <summary>
    /// The appendable prefix the remote side already holds for <paramref name="key"/>, in bytes;
    /// 0 when nothing is held. The service writes chunks at exactly this offset and, when a
    /// later chunk is rejected for an offset the remote side no longer agrees with, takes the
    /// state here as authoritative rather than guessing what lands.
    /// </summary>
    Task<long> GetLengthAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes <paramref name="chunk"/> at <paramref name="offset"/>, truncating any bytes held
    /// at or past that offset — which is how a rewrite of the in-flight chunk displaces nothing
    /// it did not mean to. The service never calls this at an offset it did not read from
    /// <see cref="GetLengthAsync"/> in the same exchange.
    /// </summary>
    Task AppendAsync(string key, long offset, ReadOnlyMemory<byte> chunk, CancellationToken cancellationToken = default);

    /// <summary>
    /// Length and SHA-256 of <paramref name="key"/>'s bytes, computed remote-side over the
    /// whole file: a hash is a sample and is not trusted here. <see cref="RemoteAssetState.Exists"/>
    /// false with zero length and digest when nothing is held.
    /// </summary>
    Task<RemoteAssetState> StatAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens <paramref name="key"/> for reading from <paramref name="offset"/> to its end, caller
    /// disposes. The service asks only at an offset <see cref="StatAsync"/> just confirmed and
    /// reads exactly to the end of the file with nothing in between; nothing vouches the file
    /// still holds that prefix, and whatever it holds exposes what it says.
    /// </summary>
    Task<Stream> OpenReadAsync(string key, long offset, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes <paramref name="key"/>'s bytes, reporting whether anything was there — a second
    /// removal finds nothing and reports false rather than failing. No retention holder remains
    /// after this returns, however the entry was written, and the bytes leave disk once no other
    /// holds them.
    /// </summary>
    Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default);
}
