/*
 * Downloads the catalogue body and then its signature from one HTTPS folder, each through
 * GetAsync, which caps how many bytes it accepts. Neither file is checked here. The source either
 * creates its own HttpClient with a 30-second timeout and disposes of it, or borrows a caller's
 * client and leaves it open.
 */
using System.Text.Json;
using Calletec.Core.ModelChoice;
using Calletec.Infrastructure.Http;

namespace Calletec.Infrastructure.ModelChoice;

/// <summary>
/// Fetches the signed catalogue and its signature from an HTTPS folder of
/// static files, refusing answers larger than expected.
/// </summary>
public sealed class HttpModelCatalogueSource : IModelCatalogueSource, IDisposable
{
    public const string CatalogueFileName = "catalogue.json";
    public const string SignatureFileName = "catalogue.json.sig";

    /// <summary>
    /// The most bytes a signature may have; a longer answer is refused.
    /// </summary>
    private const int SignatureLength = 64;

    private readonly HttpClient _client;
    /// <summary>
    /// True only for a client made by CreateClient, so Dispose never closes a client the caller
    /// passed in.
    /// </summary>
    private readonly bool _ownsClient;
    private readonly Uri _baseAddress;

    public HttpModelCatalogueSource(Uri baseAddress)
        : this(CreateClient(), baseAddress, ownsClient: true)
    {
    }

    public HttpModelCatalogueSource(HttpClient client, Uri baseAddress)
        : this(client, baseAddress, ownsClient: false)
    {
    }

    internal static HttpClient CreateClient() =>
        CalletecUserAgent.CreateClient(timeout: TimeSpan.FromSeconds(30));

    private HttpModelCatalogueSource(HttpClient client, Uri baseAddress, bool ownsClient)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(baseAddress);

        // The trailing '/' matters because new Uri(base, name) replaces the last path segment. A
        // base path of /models would resolve catalogue.json to /catalogue.json, outside the
        // folder.
        if (baseAddress.Scheme != Uri.UriSchemeHttps || !baseAddress.AbsolutePath.EndsWith('/'))
        {
            throw new ArgumentException(
                "The catalogue's address must be an HTTPS folder ending in '/'.",
                nameof(baseAddress));
        }

        _client = client;
        _ownsClient = ownsClient;
        _baseAddress = baseAddress;
    }

    public async Task<SignedCatalogue> FetchAsync(CancellationToken cancellationToken)
    {
        // The body is capped at 1,048,576 bytes. A failure on either request throws, so no
        // half-fetched pair is ever returned.
        var body = await GetAsync(CatalogueFileName, maxBytes: 1024 * 1024,
            cancellationToken).ConfigureAwait(false);
        var signature = await GetAsync(SignatureFileName, SignatureLength,
            cancellationToken).ConfigureAwait(false);

        return new SignedCatalogue(body, signature);
    }

    public void Dispose()
    {
        if (_ownsClient)
        {
            _client.Dispose();
        }
    }

    private async Task<byte[]> GetAsync(
        string fileName, int maxBytes, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns as soon as the headers arrive, so a declared oversize length
        // is refused before any body is read.
        using var response = await _client
            .GetAsync(new Uri(_baseAddress, fileName),
                HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        response.EnsureSuccessStatusCode();

        // A missing or zero Content-Length skips this check; the read loop still enforces the
        // limit.
        if (response.Content.Headers.ContentLength is { } declared and > 0
            && declared > maxBytes)
        {
            throw new HttpRequestException(
                $"{fileName} is {declared} bytes; the limit is {maxBytes}.");
        }

        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

        // One spare byte reveals an oversize body. For the signature the buffer holds 65 bytes: 64
        // bytes pass, while a longer answer fills all 65 and is refused.
        var buffer = new byte[maxBytes + 1];
        var total = 0;
        int read;

        while (total < buffer.Length &&
               (read = await stream.ReadAsync(
                    buffer.AsMemory(total), cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
        }

        if (total > maxBytes)
        {
            throw new HttpRequestException(
                $"{fileName} is larger than {maxBytes} bytes.");
        }

        // Copies only the bytes read, so an empty body yields an empty array.
        return buffer.AsSpan(0, total).ToArray();
    }
}
