/*
 * Reads training price quotes, job snapshots and time estimates from a cloud control plane over
 * HTTPS, and turns every failure into null instead of an exception. Each public reader follows the
 * same path: it checks IsConfigured, builds a GET with CreateRequest, sends it through SendAsync,
 * reads the body through the generated JSON context into an internal DTO, and checks that DTO
 * before mapping it to a core type. SendAsync reports a 401 on the presented bearer to
 * CalletecCloudSession. IsNoAnswer decides which exceptions become null. The only shared state is
 * the injected HttpClient and the options, and nothing here writes to either.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// The HTTP reality of the train-lane, latest-versus-measured, and same-geometry ETA story. A
/// failed or slow call is indistinguishable from no cloud (the plane never throws): the first two
/// lose only the quote, the estimate loses only its measured range. The estimate runs under the
/// same one-second ceiling printing does, so a slow control plane resolves to the conservative
/// pre-flight window instead of stalling Continue Setup. One Bearer: a 401 is the per-device
/// credential refused, and it also withdraws the managed presence for that credential, so a stale
/// or revoked local token cannot keep blocking managed cloud use.
/// </summary>
public sealed class CalletecCloudTrainLanePlane : ICalletecCloudTrainLaneQuoter, ICalletecCloudJobReader, ICalletecCloudJobEstimator
{
    /// <summary>
    /// The client is borrowed and never disposed here, so the instance can be shared across
    /// concurrent calls without owning the connection.
    /// </summary>
    private readonly HttpClient _http;
    private readonly CalletecSecureCloudOptions _options;

    /// <summary>The basis that makes a bar measured ground rather than a halftone.</summary>
    internal const string MeasuredLabel = "measured";

    /// <summary>Wraps a managed, authorized HTTP client. Disposal belongs to the caller.</summary>
    public CalletecCloudTrainLanePlane(HttpClient http, CalletecSecureCloudOptions options)
    {
        // A null argument fails at construction, so later members can read both fields without
        // null checks.
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(options);
        _http = http;
        _options = options;
    }

    /// <inheritdoc />
    public bool IsConfigured => _options.BaseUrl is not null && !string.IsNullOrWhiteSpace(_options.BearerToken);

    /// <inheritdoc />
    public async Task<CalletecCloudTrainLaneQuote> TryReadAsync(int? steps, CancellationToken cancellationToken = default)
    {
        // An unconfigured host sends nothing. IsConfigured does not check the scheme, so
        // CreateRequest repeats that check on every request.
        if (!IsConfigured)
        {
            return null;
        }

        // A steps value of 2000 gives "?steps=2000". A null, zero or negative value sends the bare
        // path, so the service picks its own default.
        var path = steps is > 0
            ? "/v1/cloud/train-lanes?steps=" + steps.Value.ToString(CultureInfo.InvariantCulture)
            : "/v1/cloud/train-lanes";
        try
        {
            // The using declarations dispose the request and the response on every exit, including
            // the early null returns.
            using var message = CreateRequest(HttpMethod.Get, path);
            using var response = await SendAsync(message, cancellationToken).ConfigureAwait(false);
            // Every non-success status gives null, 401 included, because SendAsync has already
            // reported the refused credential.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var dto = await response.Content
                .ReadFromJsonAsync<QuoteDto>(CalletecCloudJsonContext.Default.TrainLaneQuoteDto, cancellationToken)
                .ConfigureAwait(false);
            // Both prices must be positive. A null body, a missing field (decimal defaults to 0)
            // or a non-positive price yields no quote at all, so a caller never sees half a quote.
            return dto is { StandardCredits: > 0m, FastCredits: > 0m }
                ? new CalletecCloudTrainLaneQuote { StandardCredits = dto.StandardCredits, FastCredits = dto.FastCredits }
                : null;
        }
        catch (Exception ex) when (IsNoAnswer(ex, cancellationToken))
        {
            // This is reached only for the exceptions IsNoAnswer accepts. Anything else, including
            // cancellation of the caller's own token, propagates.
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<CalletecCloudJobSnapshot> TryReadAsync(string jobId, CancellationToken cancellationToken = default)
    {
        // A blank id is checked outside the try block, so it throws to the caller instead of
        // reading as no answer.
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        if (!IsConfigured)
        {
            return null;
        }

        try
        {
            // Escaping keeps the id in one path segment: "a/b" is sent as "a%2Fb".
            using var message = CreateRequest(HttpMethod.Get, "/v1/jobs/" + Uri.EscapeDataString(jobId));
            using var response = await SendAsync(message, cancellationToken).ConfigureAwait(false);
            // An unknown job (404) reads exactly like an unreachable service.
            if (response.StatusCode is System.Net.HttpStatusCode.NotFound || !response.IsSuccessStatusCode)
            {
                return null;
            }

            var dto = await response.Content
                .ReadFromJsonAsync<JobDto>(CalletecCloudJsonContext.Default.TrainLaneJobDto, cancellationToken)
                .ConfigureAwait(false);
            // Only Id and State are required. Lane and the FastLane block may be absent and are
            // forwarded as null, field by field.
            return dto is { Id: not null, State: not null }
                ? new CalletecCloudJobSnapshot
                {
                    JobId = dto.Id,
                    State = dto.State,
                    Lane = dto.Lane,
                    FastLane = dto.FastLane is null ? null : new CalletecCloudFastLaneRead
                    {
                        PremiumCredits = dto.FastLane.PremiumCredits,
                        BindWindowMs = dto.FastLane.BindWindowMs,
                        Outcome = dto.FastLane.Outcome,
                        Reason = dto.FastLane.Reason,
                        BoundAfterMs = dto.FastLane.BoundAfterMs,
                    },
                }
                : null;
        }
        catch (Exception ex) when (IsNoAnswer(ex, cancellationToken))
        {
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<CalletecCloudEstimate> TryEstimateAsync(CalletecCloudEstimateRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!IsConfigured)
        {
            return null;
        }

        try
        {
            using var message = CreateRequest(HttpMethod.Get, EstimatePath(request));
            using var response = await SendAsync(message, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var dto = await response.Content
                .ReadFromJsonAsync<EstimateDto>(CalletecCloudJsonContext.Default.EstimateDto, cancellationToken)
                .ConfigureAwait(false);
            // The pattern also binds both values. A null, zero or negative median or p90 means no
            // estimate.
            if (dto is not { MedianMs: > 0d and var median, P90Ms: > 0d and var p90 })
            {
                return null;
            }

            // The upper bound is never below the median: a median of 4000 ms with a p90 of 3000 ms
            // gives 4 s and 4 s. The flag is true only for the exact, case-sensitive label
            // "measured".
            return new CalletecCloudEstimate(
                TimeSpan.FromMilliseconds(median),
                TimeSpan.FromMilliseconds(Math.Max(median, p90)),
                string.Equals(dto.Label, MeasuredLabel, StringComparison.Ordinal));
        }
        catch (Exception ex) when (IsNoAnswer(ex, cancellationToken))
        {
            return null;
        }
    }

    /// <summary>The estimate's query line, built to the control-plane contract
    /// (<c>OPENAPI-CLOUD-CONTROL-PLANE-V0.yaml</c>): the question's kind first, then its lane and
    /// stance, then only the dimensions that genuinely apply. A negative value is never sent back
    /// to the service, which rejects one as ill-typed ground rather than treating it as absent.
    /// </summary>
    internal static string EstimatePath(CalletecCloudEstimateRequest request)
    {
        var invariant = CultureInfo.InvariantCulture;
        // Any kind other than exactly "train-pipeline", including null, is treated as a render
        // question.
        var render = !string.Equals(request.Kind, "train-pipeline", StringComparison.Ordinal);
        var query = new List<string>
        {
            "kind=" + Uri.EscapeDataString(render ? "render" : "train-pipeline"),
            "lane=" + (!render && request.Lane is CalletecCloudTrainLane.Fast ? "fast" : "standard"),
            "placement=" + CalletecCloudPlacements.WireName(request.Placement),
        };
        // A render question adds only pictures, and a training question adds only steps and
        // photographs. A value that is null or not positive is left out. For example, a training
        // pipeline on the fast lane with 1500 steps and 20 photographs gives
        // "kind=train-pipeline&lane=fast&placement=…&steps=1500&photographs=20".
        if (render)
        {
            if (request.Pictures is > 0)
            {
                query.Add("pictures=" + request.Pictures.Value.ToString(invariant));
            }
        }
        else
        {
            if (request.Steps is > 0)
            {
                query.Add("steps=" + request.Steps.Value.ToString(invariant));
            }

            if (request.Photographs is > 0)
            {
                query.Add("photographs=" + request.Photographs.Value.ToString(invariant));
            }
        }

        return "/v1/cloud/estimate?" + string.Join('&', query);
    }

    // ------------------------------------------------------------------
    // The HTTP spine.

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage message, CancellationToken cancellationToken)
    {
        var response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        // A refusal is reported only when the request carried a non-empty Bearer parameter. The
        // response is still returned, so the caller sees a non-success status and answers null.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized
            && message.Headers.Authorization is { Scheme: "Bearer" } authorization
            && authorization.Parameter is { Length: > 0 } presented)
        {
            // Remember the presented bearer refused (even when a sibling managed caller already
            // tore it down), so the refusal reaches the one teardown site exactly once. The matched
            // bearer rides along, so that a token which re-enters after the refusal is not blacked
            // out with it.
            CalletecCloudSession.ReportRefusedBearer(_options, presented);
        }

        return response;
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string path)
    {
        // The InvalidOperationException thrown here is one that IsNoAnswer accepts, so a relative
        // or non-HTTPS base URL becomes no answer rather than a crash.
        if (_options.BaseUrl is null || !_options.BaseUrl.IsAbsoluteUri || !string.Equals(_options.BaseUrl.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Secure Cloud control plane BaseUrl must be an absolute HTTPS URI.");
        }

        var message = new HttpRequestMessage(method, new Uri(_options.BaseUrl, path));
        // The token is attached to each message, not to the shared client, so SendAsync can read
        // back exactly the credential that was presented.
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.BearerToken);
        return message;
    }

    /// <summary>Who answered without an answer (an unreachable control plane, a refused
    /// credential, a malformed body, a skewed clock). Only cancellation of a caller's token
    /// propagates: a ceiling that fires is still no answer.</summary>
    private static bool IsNoAnswer(Exception ex, CancellationToken cancellationToken) => ex switch
    {
        HttpRequestException or InvalidOperationException or System.Text.Json.JsonException => true,
        OperationCanceledException when !cancellationToken.IsCancellationRequested => true,
        _ => false,
    };

    /// <summary>
    /// The DTOs are filled through CalletecCloudJsonContext. A price field that is absent stays 0,
    /// which the quote check rejects.
    /// </summary>
    internal sealed class QuoteDto
    {
        public decimal StandardCredits { get; init; }
        public decimal FastCredits { get; init; }
    }

    internal sealed class JobDto
    {
        public string Id { get; init; }
        public string State { get; init; }
        public string Lane { get; init; }
        public FastLaneDto FastLane { get; init; }
    }

    internal sealed class EstimateDto
    {
        public string Label { get; init; }
        /// <summary>
        /// The nullable timings let an absent field fail the positive-value pattern, rather than
        /// arriving as zero.
        /// </summary>
        public double? MedianMs { get; init; }
        public double? P90Ms { get; init; }
    }

    /// <summary>The ledger's wording of one Fast Lane prediction, deserialized by name and
    /// forwarded by name.</summary>
    internal sealed class FastLaneDto
    {
        /// <summary>
        /// The nullable Fast Lane figures are copied unchanged, so an absent value reaches the
        /// snapshot as null.
        /// </summary>
        public decimal? PremiumCredits { get; init; }
        public int? BindWindowMs { get; init; }
        public string Outcome { get; init; }
        public string Reason { get; init; }
        public int? BoundAfterMs { get; init; }
    }
}
