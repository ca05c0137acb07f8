/*
 * Fetches the country the cloud reports for this connection and, once one is parsed, keeps it for
 * the rest of the process. ReadAsync first checks the held answer, then validates the bearer and
 * the base URL from the options. It sends an authenticated GET and parses the body through
 * CountryOf. A 401 is passed on to CalletecCloudSession.ReportRefusedBearer. Any other failure,
 * bad status or unusable body returns null and caches nothing, so a later call asks again. Read
 * returns the cached answer without touching the network.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text.Json;

using Calletec.Core.Rendering.OutputMark;
using Calletec.Infrastructure.OutputMark;

namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// Asks your own Secure Cloud which country the connection leaves from — the
/// machine-checked half of the
/// <see cref="OutputMarkCountryState.ThroughADeclaredCloud"/> claim — and holds
/// the answer for the rest of the run.
/// </summary>
/// <remarks>
/// <para>
/// It asks <c>GET /v1/cloud/connection-country</c> at the configured base URL with
/// the session's bearer, and reads nothing but the country it answers with. A
/// failure, an unconfigured session and an unauthorised bearer all give
/// <c>null</c>: an unprovable claim, never an assumed one.
/// </para>
/// <para>
/// <b>One answer per process.</b> Once a country has been answered, it is held and
/// not asked for again.
/// </para>
/// <para>
/// Failures are returned as <c>null</c>; only the caller's own cancellation is
/// rethrown.
/// </para>
/// </remarks>
public sealed class CalletecCloudConnectionCountry : IConnectionCountry
{
    /// <summary>The GET route, relative to the cloud's base URL.</summary>
    public const string ConnectionCountryPath = "/v1/cloud/connection-country";

    private readonly CalletecSecureCloudOptions _options;
    private readonly HttpClient _http;

    /// <summary>
    /// Set once a non-null country is parsed. It is read and written through Volatile, so a value
    /// stored on one thread is seen by Read on another.
    /// </summary>
    private string? _answered;

    /// <summary>
    /// Creates a probe that reads the same saved base URL and bearer
    /// <see cref="CalletecCloudSession"/> reads, and owns its HTTP client.
    /// </summary>
    public CalletecCloudConnectionCountry(CalletecSecureCloudOptions options)
        : this(options, CreateClient())
    {
    }

    /// <summary>Creates a probe over the session's coordinates and <paramref name="http"/> client.</summary>
    public CalletecCloudConnectionCountry(CalletecSecureCloudOptions options, HttpClient http)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(http);
        _options = options;
        _http = http;
    }

    /// <inheritdoc />
    public string? Read() => Volatile.Read(ref _answered);

    /// <inheritdoc />
    public async Task<string?> ReadAsync(CancellationToken cancellationToken = default)
    {
        // Two calls racing before an answer is held may both send a request; each stores the
        // country it parsed.
        var held = Read();
        if (held is not null) return held;

        // Validate before any network: no bearer proves nothing, and an absolute
        // HTTPS base URL is required.
        var bearer = _options.BearerToken;
        if (string.IsNullOrWhiteSpace(bearer)) return null;

        var baseUrl = _options.BaseUrl;
        if (baseUrl is null || !baseUrl.IsAbsoluteUri
            || !string.Equals(baseUrl.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return null;

        try
        {
            // The route begins with a slash, so it replaces any path on the base URL: a base whose
            // path is /api/ still yields /v1/cloud/connection-country at the host root.
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUrl, ConnectionCountryPath));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The refused bearer and the options are handed to the session before returning
                // null, and nothing is cached.
                CalletecCloudSession.ReportRefusedBearer(_options, bearer);
                return null;
            }

            // Any status other than 200, including redirects and server errors, is treated as no
            // answer.
            if (response.StatusCode != HttpStatusCode.OK) return null;

            var country = CountryOf(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));

            // Remember only a country that was answered, so a failed read does
            // not pin the whole run to unproven.
            if (country is not null) Volatile.Write(ref _answered, country);

            return country;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation the caller asked for is rethrown. A client timeout also surfaces
            // as OperationCanceledException, but with the token not cancelled it falls to the
            // catch below and returns null.
            throw;
        }
        // Every other way the ask can go wrong degrades to an unproven country.
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts only an object root with a string "country" property and passes that value through
    /// DeclaredCountry.Assigned, which may still yield null. {"country": 5}, an array root or
    /// malformed JSON all give null.
    /// </summary>
    internal static string? CountryOf(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind is JsonValueKind.Object
                && document.RootElement.TryGetProperty("country", out var country)
                && country.ValueKind is JsonValueKind.String
                ? DeclaredCountry.Assigned(country.GetString())
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static HttpClient CreateClient()
    {
        // TLS 1.2/1.3 only.
        var http = new HttpClient(new HttpClientHandler
        {
            SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
        });
        // The owned client uses the session's route timeout, so this probe gives up on the same
        // schedule as session calls.
        http.Timeout = CalletecCloudSession.SessionRouteTimeout;
        return http;
    }
}
