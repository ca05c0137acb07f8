/*
 * Defines the exception for a transfer cut short. It derives from IOException, so handlers of
 * ordinary I/O failures also catch it. BytesStaged records how far the transfer got and stays 0
 * unless it is set.
 */
namespace Calletec.Infrastructure.Transfer;

/// <summary>
/// A transfer stopped before the whole asset had been moved.
/// </summary>
public sealed class AssetTransferIncompleteException : IOException
{
    public AssetTransferIncompleteException(string message)
        : base(message)
    {
    }

    public AssetTransferIncompleteException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public AssetTransferIncompleteException()
    {
    }

    /// <summary>How many bytes were staged when the transfer stopped.</summary>
    public long BytesStaged { get; init; }
}
