/*
 * Downloads the signed index first and its signature second, each through ReadAsync with its own
 * byte ceiling, and folds every outcome into a ReleaseIndexFetch rather than throwing. A failed
 * index fetch stops before the signature is requested. A failed or malformed signature still hands
 * back the index bytes, so the caller can tell which part failed. ReadAsync uses one static
 * HttpClient whose timeout is Timeout, and turns status, size, timeout, transport and URL problems
 * into readable failure text.
 */
using System.IO;
using System.Net.Http;
using Calletec.Infrastructure.Http;

namespace DradeDor.Update;

/// <summary>
/// Fetches the release index at ReleaseIndexUrl and its signature at ReleaseIndexSignatureUrl, and
/// nothing else.
/// </summary>
internal sealed class HttpReleaseIndexFeed : IReleaseIndexFeed
{
    // Two small files, each under the client's timeout, so a stalled fetch cannot keep the pass waiting.
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// One client serves every fetch and is created once per process; ReadAsync uses it only when
    /// no send delegate is passed in.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private readonly UpdateFeedOptions _options;

    /// <summary>Fetches from <paramref name="options"/>.</summary>
    public HttpReleaseIndexFeed(UpdateFeedOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
    }

    /// <inheritdoc />
    public async Task<ReleaseIndexFetch> FetchAsync(CancellationToken cancellationToken)
    {
        (byte[]? index, string? indexFailure) =
            await ReadAsync("The index fetch", _options.ReleaseIndexUrl, ReleaseIndexVerifier.MaxIndexBytes, cancellationToken)
                .ConfigureAwait(false);
        // Without the index there is nothing to check a signature against, so the signature is
        // never requested and the index failure text is returned as it is.
        if (index is null)
        {
            return new ReleaseIndexFetch(null, null, indexFailure);
        }

        (byte[]? rawSignature, string? signatureFailure) = await ReadAsync(
                "The signature fetch", _options.ReleaseIndexSignatureUrl, 1024, cancellationToken)
            .ConfigureAwait(false);
        if (rawSignature is null)
        {
            return new ReleaseIndexFetch(index, null, signatureFailure);
        }

        // TryDecode gives null for an empty body or for anything that is neither 64 raw bytes nor
        // the base64 of 64 bytes, and that null becomes the fixed failure below.
        byte[]? signature = ReleaseIndexSignature.TryDecode(rawSignature);
        return signature is null
            ? new ReleaseIndexFetch(index, null, "The signature file is not 64 raw bytes or the base64 of them.")
            : new ReleaseIndexFetch(index, signature, null);
    }

    // Reads at most maxBytes from url. Every failure comes back as text rather than an exception,
    // except the caller's own cancellation.
    internal static async Task<(byte[]? Data, string? Failure)> ReadAsync(
        string what, string url, int maxBytes, CancellationToken cancellationToken, Func<Uri, CancellationToken, Task<HttpResponseMessage>>? send = null)
    {
        // Completing at the headers lets the loop below read the body in chunks and stop at
        // maxBytes, instead of buffering the whole response first.
        send ??= static (uri, token) => Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);

        try
        {
            using HttpResponseMessage response = await send(new Uri(url), cancellationToken).ConfigureAwait(false);
            // A non-success status returns before any body is read; a 404, for example, becomes
            // "The index fetch answered HTTP 404 (NotFound)."
            if (!response.IsSuccessStatusCode)
            {
                return (null, $"{what} answered HTTP {(int)response.StatusCode} ({StatusName(response.StatusCode)}).");
            }

            await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            MemoryStream buffer = new();
            byte[] chunk = new byte[8192];
            int total = 0;
            while (true)
            {
                int read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                total += read;
                // The check runs before the write, so the buffer never holds more than maxBytes.
                // With maxBytes 1024, a 1024-byte body passes and a 1025-byte one fails, even when
                // either arrives in a single 8192-byte read.
                if (total > maxBytes)
                {
                    // A feed that returns more than we asked for has not returned the file: an HTML
                    // error page, or something aiming at the buffer.
                    return (null, $"{what} returned more than {maxBytes} bytes.");
                }

                buffer.Write(chunk, 0, read);
            }

            // An empty body gives an empty array and no failure, because the limit only applies
            // from above.
            return (buffer.ToArray(), null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Our own timeout, not the caller's cancellation, which must keep propagating.
            return (null, $"{what} timed out after {Timeout.TotalSeconds:0} seconds.");
        }
        catch (HttpRequestException exception)
        {
            return (null, $"{what} failed: {exception.GetType().Name}: {exception.Message}");
        }
        catch (IOException exception)
        {
            return (null, $"{what} failed on I/O: {exception.GetType().Name}: {exception.Message}");
        }
        catch (UriFormatException exception)
        {
            // The Uri constructor raises this for a malformed configured URL, so a bad setting
            // surfaces as failure text like any other fetch problem.
            return (null, what + " has no valid URL: " + exception.Message);
        }
    }

    /// <summary>
    /// Status codes outside the enum, such as 599, are labelled unknown instead of repeating the
    /// number.
    /// </summary>
    private static string StatusName(System.Net.HttpStatusCode status)
        => Enum.IsDefined(status) ? status.ToString() : "unknown";

    /// <summary>The update client, through the product's user agent; exposed for the tests.</summary>
    internal static HttpClient CreateClient()
        => CalletecUserAgent.CreateClient(timeout: Timeout);
}
