namespace Calletec.Infrastructure.Models;

/// <summary>
/// Carries one HTTP request: a seam so
/// <see cref="FileTransfer.DownloadAsync"/> can confirm where a file came from and
/// where it ended up without ever needing a real network connection to do it —
/// <see cref="HttpMessageHandlerDownloadTransport"/> is the one production implementation.
/// </summary>
public interface IDownloadTransport
{
    /// <summary>
    /// Sends <paramref name="request"/> and returns its response body as a readable stream
    /// (rather than buffering the whole body in memory first — every model file is
    /// gigabytes-scale, the one place this project's payloads are not small).
    /// </summary>
    Task<DownloadResponse> SendAsync(DownloadRequest request, CancellationToken cancellationToken);
}
