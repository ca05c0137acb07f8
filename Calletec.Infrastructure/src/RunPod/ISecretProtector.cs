namespace Calletec.Infrastructure.RunPod;

/// <summary>Protects and unprotects stored secrets.</summary>
public interface ISecretProtector
{
    byte[] Protect(ReadOnlySpan<byte> plaintext);

    /// <summary>
    /// Reverses Protect and works on bytes, so encoding text is the caller's job.
    /// </summary>
    byte[] Unprotect(ReadOnlySpan<byte> protectedBytes);
}
