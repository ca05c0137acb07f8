/*
 * A RunPod network volume reached over its data centre's S3-compatible API: the volume id is the
 * bucket, keys are object keys, and every request is signed (AWS Signature V4) with the S3 key
 * read when the request is made. S3 has no append, so a chunk at a non-zero offset rewrites the
 * object with the chunk joined to what is already there; a chunk past the end is refused, as a
 * hole would be. A stat reads the object and hashes it, as the file-system transport does.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Calletec.Infrastructure.Transfer;

namespace Calletec.Infrastructure.RunPod;

public sealed class RunPodVolumeAssetTransport : IAssetTransport, IDisposable
{
    private const string EmptyPayloadHash = "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855";

    private readonly string _bucket;
    private readonly Func<S3CompatibleKey> _key;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly Uri _endpoint;
    private readonly string _region;

    public RunPodVolumeAssetTransport(RentedRunStore store, Func<S3CompatibleKey> key, HttpClient? http = null)
        : this(
            RunPodS3Api.EndpointFor((store ?? throw new ArgumentNullException(nameof(store))).DataCentre),
            RunPodS3Api.RegionFor(store.DataCentre),
            store.VolumeId,
            key,
            http)
    {
    }

    /// <summary>A bucket of another S3-compatible store (a Hostinger server's object storage).</summary>
    internal RunPodVolumeAssetTransport(Uri endpoint, string region, string bucket, Func<S3CompatibleKey> key, HttpClient? http = null)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(bucket);
        ArgumentNullException.ThrowIfNull(key);
        _bucket = bucket;
        _key = key;
        _ownsHttp = http is null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _endpoint = endpoint;
        _region = region;
    }

    /// <summary>Throws unless the volume's bucket answers, so an unreachable store is told before any copy.</summary>
    public async Task ProbeAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, null, "list-type=2&max-keys=1", null, null, cancellationToken).ConfigureAwait(false);
        Ensure(response, "the store");
    }

    public async Task<long> GetLengthAsync(string key, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Head, key, null, null, null, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return 0L;
        Ensure(response, key);
        return response.Content.Headers.ContentLength ?? 0L;
    }

    public async Task AppendAsync(string key, long offset, ReadOnlyMemory<byte> chunk, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        byte[] body;
        if (offset == 0)
        {
            body = chunk.ToArray();
        }
        else
        {
            var staged = await GetLengthAsync(key, cancellationToken).ConfigureAwait(false);
            if (offset > staged)
            {
                throw new AssetVerificationException(
                    $"'{key}': a write at {offset.ToString(CultureInfo.InvariantCulture)} would leave a hole; only " +
                    $"{staged.ToString(CultureInfo.InvariantCulture)} bytes are staged.");
            }

            using var head = await SendAsync(HttpMethod.Get, key, null, $"bytes=0-{(offset - 1).ToString(CultureInfo.InvariantCulture)}", null, cancellationToken)
                .ConfigureAwait(false);
            Ensure(head, key);
            var kept = await head.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            body = new byte[kept.Length + chunk.Length];
            kept.CopyTo(body, 0);
            chunk.Span.CopyTo(body.AsSpan(kept.Length));
        }

        using var response = await SendAsync(HttpMethod.Put, key, null, null, body, cancellationToken).ConfigureAwait(false);
        Ensure(response, key);
    }

    public async Task<RemoteAssetState> StatAsync(string key, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, key, null, null, null, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return RemoteAssetState.Absent;
        Ensure(response, key);
        await using var content = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var hashing = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        long length = 0;
        int read;
        while ((read = await content.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            hashing.AppendData(buffer, 0, read);
            length += read;
        }

        return new RemoteAssetState(Exists: true, Length: length, Sha256: Convert.ToHexStringLower(hashing.GetHashAndReset()));
    }

    public async Task<Stream> OpenReadAsync(string key, long offset, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        var response = await SendAsync(HttpMethod.Get, key, null, offset > 0 ? $"bytes={offset.ToString(CultureInfo.InvariantCulture)}-" : null, null, cancellationToken)
            .ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            response.Dispose();
            throw new FileNotFoundException($"nothing is staged under '{key}'.", key);
        }

        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            response.Dispose();
            throw new AssetVerificationException(
                $"'{key}': asked to resume from {offset.ToString(CultureInfo.InvariantCulture)}, which is past the end of what is staged.");
        }

        Ensure(response, key);
        return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        using (var head = await SendAsync(HttpMethod.Head, key, null, null, null, cancellationToken).ConfigureAwait(false))
        {
            if (head.StatusCode == HttpStatusCode.NotFound)
                return false;
            Ensure(head, key);
        }

        using var response = await SendAsync(HttpMethod.Delete, key, null, null, null, cancellationToken).ConfigureAwait(false);
        Ensure(response, key);
        return true;
    }

    public void Dispose()
    {
        if (_ownsHttp)
            _http.Dispose();
    }

    private static void Ensure(HttpResponseMessage response, string what)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"The store's S3 API answered {(int)response.StatusCode} for {what}.", null, response.StatusCode);
        }
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string? key, string? query, string? range, byte[]? body, CancellationToken cancellationToken)
    {
        var credentials = _key();
        if (!credentials.HasValue)
            throw new InvalidOperationException("No S3 key is stored, so the rented store cannot be reached.");

        var path = "/" + Uri.EscapeDataString(_bucket)
            + (key is null ? "/" : "/" + string.Join('/', key.Trim().Trim('/').Split('/').Select(Uri.EscapeDataString)));
        var basePath = _endpoint.AbsolutePath.TrimEnd('/');
        var canonicalPath = basePath + path;
        var canonicalQuery = query is null
            ? string.Empty
            : string.Join('&', query.Split('&').Order(StringComparer.Ordinal));
        var now = DateTime.UtcNow;
        var amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var date = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var payloadHash = body is null ? EmptyPayloadHash : Convert.ToHexStringLower(SHA256.HashData(body));
        var host = _endpoint.IsDefaultPort ? _endpoint.Host : _endpoint.Host + ":" + _endpoint.Port.ToString(CultureInfo.InvariantCulture);

        var headers = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["host"] = host,
            ["x-amz-content-sha256"] = payloadHash,
            ["x-amz-date"] = amzDate,
        };
        if (range is not null)
            headers["range"] = range;
        var signedHeaders = string.Join(';', headers.Keys);
        var canonicalRequest = string.Join('\n',
            method.Method,
            canonicalPath,
            canonicalQuery,
            string.Concat(headers.Select(header => header.Key + ":" + header.Value + "\n")),
            signedHeaders,
            payloadHash);
        var scope = $"{date}/{_region}/s3/aws4_request";
        var stringToSign = "AWS4-HMAC-SHA256\n" + amzDate + "\n" + scope + "\n"
            + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)));
        var signingKey = Hmac(Hmac(Hmac(Hmac(Encoding.UTF8.GetBytes("AWS4" + credentials.SecretAccessKey), date), _region), "s3"), "aws4_request");
        var signature = Convert.ToHexStringLower(Hmac(signingKey, stringToSign));

        var uri = new UriBuilder(_endpoint) { Path = canonicalPath, Query = canonicalQuery }.Uri;
        using var request = new HttpRequestMessage(method, uri);
        request.Headers.TryAddWithoutValidation("x-amz-content-sha256", payloadHash);
        request.Headers.TryAddWithoutValidation("x-amz-date", amzDate);
        if (range is not null)
            request.Headers.TryAddWithoutValidation("Range", range);
        request.Headers.TryAddWithoutValidation(
            "Authorization",
            $"AWS4-HMAC-SHA256 Credential={credentials.AccessKeyId}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}");
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
    }

    private static byte[] Hmac(byte[] key, string text) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text));
}
