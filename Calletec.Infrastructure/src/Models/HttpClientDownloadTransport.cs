/*
 * Sends one GET per DownloadRequest, adding a Range, and an If-Range when an entity tag parses, to
 * resume from a byte offset. It returns after the headers and wraps the status code, final URL,
 * body stream, total length, entity tag and range support in a DownloadResponse. The
 * HttpResponseMessage travels with that response, and this code disposes it only when building the
 * result fails. The default client never throws on status codes and never decompresses.
 */
using System.Net;
using System.Net.Http.Headers;
using Calletec.Infrastructure.Http;

namespace Calletec.Infrastructure.Models;

/// <summary>Downloads over HTTP, with a redirect-following client that returns rather than
/// throws on failure statuses.</summary>
public sealed class HttpClientDownloadTransport : IDownloadTransport, IDisposable
{
    private readonly HttpClient _client;
    /// <summary>
    /// Only a client built by the parameterless constructor is disposed by Dispose.
    /// </summary>
    private readonly bool _ownsClient;

    public HttpClientDownloadTransport()
        : this(CreateDefaultClient(), ownsClient: true)
    {
    }

    /// <summary>Uses the supplied client. The caller keeps ownership of it and must supply one
    /// that returns failure statuses rather than throwing, or some of the
    /// verification errors become exceptions.</summary>
    public HttpClientDownloadTransport(HttpClient client)
        : this(client, ownsClient: false)
    {
    }

    /// <summary>
    /// Both public constructors end here, so a null client is rejected either way.
    /// </summary>
    private HttpClientDownloadTransport(HttpClient client, bool ownsClient)
    {
        ArgumentNullException.ThrowIfNull(client);

        _client = client;
        _ownsClient = ownsClient;
    }

    public async Task<DownloadResponse> SendAsync(DownloadRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        using var message = new HttpRequestMessage(HttpMethod.Get, request.Url);
        // A missing or zero start asks for the whole file; a start of 1000 sends bytes=1000- with
        // no end.
        if (request.RangeStart is { } rangeStart && rangeStart > 0)
        {
            // An entity tag that fails to parse sends the Range without If-Range rather than
            // failing the request.
            message.Headers.Range = new RangeHeaderValue(from: rangeStart, to: null);
            if (!string.IsNullOrEmpty(request.IfRangeETag)
                && EntityTagHeaderValue.TryParse(request.IfRangeETag, out var etag))
            {
                // Guards the partial body: a server returning a different file rather than
                // 206 is caught by the destination's own length checks, but the set a digest
                // is computed over must come from one file.
                message.Headers.IfRange = new RangeConditionHeaderValue(etag);
            }
        }

        // ResponseHeadersRead lets the body stream to the caller instead of being buffered in
        // memory first.
        var response = await _client
            .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        try
        {
            // After redirects, the response's request message carries the address that was finally
            // fetched; the original URL is used only when it is absent.
            var finalUrl = response.RequestMessage?.RequestUri ?? request.Url;

            // 206 carries the whole file's length in Content-Range even when the body is
            // a suffix, so the total is the file's rather than the body's.
            var total = response.Content.Headers.ContentRange?.Length ?? response.Content.Headers.ContentLength;

            // The stream belongs to the response, which is handed over with it below.
            var stream = await response.Content
                .ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);

            // The status is passed as a plain number, so 200, 206 and failure codes all reach the
            // caller to decide on.
            return new DownloadResponse((int)response.StatusCode, finalUrl, stream, response)
            {
                ETag = response.Headers.ETag?.ToString(),
                TotalLength = total,
                AcceptsRanges = response.Headers.AcceptRanges.Contains("bytes", StringComparer.OrdinalIgnoreCase),
            };
        }
        catch
        {
            // Disposed only on failure here; on success the response lives on inside the returned
            // DownloadResponse.
            response.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // A client supplied by the caller is left open.
        if (_ownsClient)
        {
            _client.Dispose();
        }
    }

    /// <summary>
    /// A client that follows redirects and returns rather than throws on failure statuses.
    /// </summary>
    /// <remarks>
    /// Automatic decompression is off because a content-length value, and the verification
    /// compared against it, refer to the stored bytes rather than what a decompressing handler
    /// hands the reader.
    /// </remarks>
    internal static HttpClient CreateDefaultClient() => CalletecUserAgent.CreateClient(new SocketsHttpHandler
    {
        AllowAutoRedirect = true,
        MaxAutomaticRedirections = 10,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(15),
    }, timeout: Timeout.InfiniteTimeSpan);
}
