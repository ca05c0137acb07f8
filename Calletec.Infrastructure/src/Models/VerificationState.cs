namespace Calletec.Infrastructure.Models;

/// <summary>How one model artifact's on-disk state compared to its published hash/size.</summary>
public enum VerificationState
{
    /// <summary>Present and matches the published hash and byte length exactly.</summary>
    Valid,

    /// <summary>No file at all — not yet downloaded.</summary>
    Missing,

    /// <summary>A file is present but its byte length alone already rules it out as a real file — checked before any hashing.</summary>
    LengthMismatch,

    /// <summary>A file of the right byte length is present but its computed hash differs from the published one — genuinely different bytes, not a truncated copy.</summary>
    HashMismatch,

    /// <summary>
    /// Present, but there is no recorded SHA-256 to check it against yet.
    /// A distinct result rather than <see cref="Valid"/> (which would oversell a check
    /// that never ran) and rather than <see cref="HashMismatch"/> (there is no mismatch
    /// to report — nothing was compared).
    /// </summary>
    Unverifiable
}
