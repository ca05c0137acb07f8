namespace DradeDor.Update;

/// <summary>
/// What the feed answered for the index and its signature: either both bodies, or what was fetched
/// together with the reason the rest could not be.
///
/// When the signature could not be fetched, or its bytes are neither 64 raw bytes nor the base64 of
/// them, Signature is null while the index is still delivered in Index.
/// </summary>
internal readonly record struct ReleaseIndexFetch(
    byte[]? Index, byte[]? Signature, string? Failure = null);
