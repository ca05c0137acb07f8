/*
 * Defines the exception for a staged asset or request that fails verification. As an IOException,
 * it is caught by handlers that already deal with I/O failures.
 */
namespace Calletec.Infrastructure.Transfer;

/// <summary>
/// A staged asset, or a request against one, failed verification.
/// </summary>
public sealed class AssetVerificationException : IOException
{
    public AssetVerificationException(string message)
        : base(message)
    {
    }

    public AssetVerificationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public AssetVerificationException()
    {
    }
}
