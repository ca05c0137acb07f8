/*
 * Defines the errors raised while fetching and checking model files: an abstract base that callers
 * can catch as one type, and four sealed cases for an artifact that cannot be downloaded, too
 * little disk space, a failed check, and a download that stopped early. Each case offers the three
 * usual Exception constructors. The disk-space and incomplete-download cases carry extra details,
 * which are set with object initializers.
 */
namespace Calletec.Infrastructure.Models;

/// <summary>
/// Every constructor is protected, so only the derived cases can be created, and catching this type
/// catches all four.
/// </summary>
public abstract class ModelStoreException : Exception
{
    protected ModelStoreException()
    {
    }

    protected ModelStoreException(string message)
        : base(message)
    {
    }

    protected ModelStoreException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class ArtifactNotDownloadableException : ModelStoreException
{
    public ArtifactNotDownloadableException()
    {
    }

    public ArtifactNotDownloadableException(string message)
        : base(message)
    {
    }

    public ArtifactNotDownloadableException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class InsufficientDiskSpaceException : ModelStoreException
{
    public InsufficientDiskSpaceException()
    {
    }

    public InsufficientDiskSpaceException(string message)
        : base(message)
    {
    }

    public InsufficientDiskSpaceException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// These init-only values are zero or null unless the thrower sets them.
    /// </summary>
    public long RequiredBytes { get; init; }

    public long AvailableBytes { get; init; }

    public string? MeasuredPath { get; init; }
}

public sealed class ArtifactVerificationException : ModelStoreException
{
    public ArtifactVerificationException()
    {
    }

    public ArtifactVerificationException(string message)
        : base(message)
    {
    }

    public ArtifactVerificationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class DownloadIncompleteException : ModelStoreException
{
    public DownloadIncompleteException()
    {
    }

    public DownloadIncompleteException(string message)
        : base(message)
    {
    }

    public DownloadIncompleteException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public long BytesOnDisk { get; init; }

    /// <summary>
    /// This stays null unless the thrower supplies a status code.
    /// </summary>
    public int? StatusCode { get; init; }
}
