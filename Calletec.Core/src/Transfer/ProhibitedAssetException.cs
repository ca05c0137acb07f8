/*
 * Exception for a prohibited asset given to a transfer builder; it derives from
 * InvalidOperationException, so handlers for that type catch it too.
 */
using System;

namespace Calletec.Core.Transfer;

/// <summary>
/// A prohibited asset was given to a transfer builder.
/// </summary>
public sealed class ProhibitedAssetException : InvalidOperationException
{
    public ProhibitedAssetException(string message) : base(message)
    {
    }

    public ProhibitedAssetException(string message, Exception innerException) : base(message, innerException)
    {
    }

    public ProhibitedAssetException()
    {
    }
}
