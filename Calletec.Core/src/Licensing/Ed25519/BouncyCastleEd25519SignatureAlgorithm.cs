/*
 * Ed25519 (RFC 8032) through the BouncyCastle library: verifies a signature under a public key,
 * signs with a 32-byte private seed, derives the public key from a seed, and tells whether 32
 * bytes are a valid public key point.
 */
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace Calletec.Core.Licensing.Ed25519;

/// <summary>Ed25519 through BouncyCastle.</summary>
public sealed class BouncyCastleEd25519SignatureAlgorithm : IEd25519SignatureAlgorithm
{
    /// <summary>Whether the bytes are a 32-byte encoding of a valid Ed25519 public key.</summary>
    public static bool IsPublicKey(byte[]? key)
        => key?.Length == Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.PublicKeySize
           && Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.ValidatePublicKeyFull(key, 0);

    public bool Verify(ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature, ReadOnlySpan<byte> publicKey)
    {
        if (signature.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SignatureSize
            || publicKey.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.PublicKeySize)
            return false;
        var m = message.ToArray();
        return Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature.ToArray(), 0, publicKey.ToArray(), 0, m, 0, m.Length);
    }

    public byte[] Sign(ReadOnlySpan<byte> message, ReadOnlySpan<byte> privateSeed)
    {
        if (privateSeed.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SecretKeySize)
            throw new ArgumentException("An Ed25519 private seed is 32 bytes.", nameof(privateSeed));
        var m = message.ToArray();
        var signature = new byte[Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SignatureSize];
        Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Sign(privateSeed.ToArray(), 0, m, 0, m.Length, signature, 0);
        return signature;
    }

    public byte[] DerivePublicKey(ReadOnlySpan<byte> privateSeed)
    {
        if (privateSeed.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SecretKeySize)
            throw new ArgumentException("An Ed25519 private seed is 32 bytes.", nameof(privateSeed));
        var publicKey = new byte[Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.PublicKeySize];
        Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.GeneratePublicKey(privateSeed.ToArray(), 0, publicKey, 0);
        return publicKey;
    }
}
