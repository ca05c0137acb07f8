namespace Calletec.Infrastructure.Models;

/// <summary>A GET of <see cref="Url"/>, from <see cref="RangeStart"/> when resuming.</summary>
public sealed record DownloadRequest(Uri Url)
{
    public long? RangeStart { get; init; }

    /// <summary>The entity tag the partial file was fetched under; sent as If-Range.</summary>
    public string? IfRangeETag { get; init; }
}

/// <summary>
/// A response whose body has not been read yet. Disposing it releases the body and whatever
/// carries it.
/// </summary>
public sealed class DownloadResponse(int statusCode, Uri finalUrl, Stream body, IDisposable? owner = null) : IDisposable
{
    public int StatusCode { get; } = statusCode;

    public Uri FinalUrl { get; } = finalUrl;

    public Stream Body { get; } = body;

    public string? ETag { get; init; }

    /// <summary>The whole file's length, when the server said.</summary>
    public long? TotalLength { get; init; }

    public bool AcceptsRanges { get; init; }

    public void Dispose()
    {
        Body.Dispose();
        owner?.Dispose();
    }
}
