/*
 * Verifies, signs and derives public keys for Ed25519, with the message, signature and key passed
 * as byte spans.
 */
namespace Calletec.Core.Licensing.Ed25519;

public interface IEd25519SignatureAlgorithm
{
    bool Verify(ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature, ReadOnlySpan<byte> publicKey);

    byte[] Sign(ReadOnlySpan<byte> message, ReadOnlySpan<byte> privateSeed);

    byte[] DerivePublicKey(ReadOnlySpan<byte> privateSeed);
}
