/*
 * Holds the pinned Ed25519 public keys used to verify release indexes. The base64 constants are
 * decoded once in the static constructor, which also records whether each decodes to a valid
 * public key. Readers get fresh copies of the bytes, and TrustedPublicKeys lists the current key
 * first and the staged one after it.
 */
using Calletec.Core.Licensing.Ed25519;

namespace DradeDor.Update;

/// <summary>
/// The release-index keys compiled into the app at release time. Callers must check
/// IsConfigured instead of assuming the decoded bytes are a usable key.
/// </summary>
public static class EmbeddedReleaseIndexKey
{
    /// <summary>Base64 of the compiled-in key's raw 32 bytes.</summary>
    public const string CurrentPublicKeyBase64 = "Z2EYOOsTzdis5HWV2e1NMs6uVLsBlgxddZoHryLykSs=";

    /// <summary>Base64 of the staged replacement key's raw 32 bytes. Empty when none is staged.</summary>
    public const string NextPublicKeyBase64 = "zA1G3HjOJiv1ZubeEG3RAZ1jUm1pB4AbipvY2elX9T4=";

    /// <summary>The compiled-in key's raw bytes.</summary>
    private static readonly byte[] CurrentBytes;

    /// <summary>The staged replacement key, or null when none is staged.</summary>
    private static readonly byte[]? NextBytes;

    /// <summary>
    /// Runs once before first use. A malformed constant makes Decode throw here, so every later
    /// access to the type throws TypeInitializationException.
    /// </summary>
    static EmbeddedReleaseIndexKey()
    {
        CurrentBytes = Decode(CurrentPublicKeyBase64);
        // A null or empty staged constant leaves NextBytes null instead of being decoded.
        NextBytes = string.IsNullOrEmpty(NextPublicKeyBase64) ? null : Decode(NextPublicKeyBase64);
        // Decode checks only the length; whether the bytes form a usable Ed25519 public key is a
        // separate test, recorded here.
        IsConfigured = BouncyCastleEd25519SignatureAlgorithm.IsPublicKey(CurrentBytes);
        HasSpare = NextBytes is { } next && BouncyCastleEd25519SignatureAlgorithm.IsPublicKey(next);
    }

    /// <summary>The compiled-in key, copied on every access so a caller cannot write into the shared array.</summary>
    public static byte[] CurrentPublicKey => (byte[])CurrentBytes.Clone();

    /// <summary>
    /// <see langword="true"/> when the current key parses as an Ed25519 raw public key.
    /// </summary>
    public static bool IsConfigured { get; }

    /// <summary>
    /// <see langword="true"/> when a second key is staged and parses as an Ed25519 raw public key.
    /// </summary>
    public static bool HasSpare { get; }

    /// <summary>
    /// The root set assembled from this build: the current key first, then the staged one when
    /// there is one.
    /// </summary>
    public static IReadOnlyList<byte[]> TrustedPublicKeys
        => NextBytes is { } next ? [CurrentPublicKey, (byte[])next.Clone()] : [CurrentPublicKey];

    /// <summary>
    /// One constant's base64 to raw bytes. A malformed constant throws rather than quietly
    /// pinning nothing.
    /// </summary>
    private static byte[] Decode(string base64)
    {
        // Both failures surface as InvalidOperationException: bad base64 is wrapped from its
        // FormatException, and the length check throws directly, which the catch lets pass.
        try
        {
            var bytes = Convert.FromBase64String(base64);
            if (bytes.Length != 32)
            {
                throw new InvalidOperationException("The embedded release-index public key must be 32 bytes.");
            }
            return bytes;
        }
        catch (FormatException ex)
        {
            throw new InvalidOperationException("The embedded release-index public key is not base64.", ex);
        }
    }
}
