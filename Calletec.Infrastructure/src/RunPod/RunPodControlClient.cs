/*
 * Manages the account's serverless endpoints and reads the GPU and data-centre catalogues over the
 * control plane. Every request goes through one RunPodTransport, which the constructor builds
 * around the shared HttpClient. Reads go through the private GetAsync, which uses the transport's
 * retrying path. Create, update, worker-bound changes and delete use SendOnceAsync, so a request
 * that may already have landed is never sent twice. Each response body comes back as a string and
 * is parsed by RunPodJson.Read, whose second argument names what was being read. Listing endpoints
 * walks cursor pages with NextEndpointCursor, which yields the next cursor, ends the walk, or
 * throws so that a partial list is never returned.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// The RunPod control plane (<c>https://api.runpod.io/v2/</c>): endpoint and
/// catalogue management, authenticated with the account API key. This is the
/// <i>management</i> API; the per-endpoint data plane lives in
/// <see cref="RunPodDataClient"/>.
/// </summary>
/// <remarks>
/// <para>
/// The instance is billed from creation until it is deleted, so the
/// application must always know what exists. Reads go through the transport's
/// retry policy; a create or update is sent once and never repeated, since a
/// second create would make a second billed endpoint.
/// </para>
/// <para>
/// The API key is attached per request by <see cref="RunPodTransport"/>.
/// </para>
/// </remarks>
public sealed class RunPodControlClient : IRunPodControlApi, IDisposable
{
    /// <summary>
    /// The host root the control plane is reached at.
    /// </summary>
    /// <remarks>
    /// The trailing slash is load-bearing: a request path relative to this URI
    /// must join, and without it the last path segment would be replaced
    /// rather than extended.
    /// </remarks>
    /// <remarks>CALLETEC_RUNPOD_CONTROL_URL points it elsewhere (a stand-in on this machine).</remarks>
    public static readonly Uri BaseAddress = new(System.Environment.GetEnvironmentVariable("CALLETEC_RUNPOD_CONTROL_URL") is { Length: > 0 } url ? url : "https://api.runpod.io/v2/");

    /// <summary>
    /// The most pages an endpoint-list read will ask for before refusing.
    /// </summary>
    /// <remarks>
    /// An account holds a handful of endpoints, so no honest account comes
    /// near this many pages; reaching it is a sign the cursor will never run
    /// out.
    /// </remarks>
    internal const int MaximumEndpointListPages = 100;

    /// <summary>
    /// Built once per instance over the same HttpClient as _client, and every request in this class
    /// goes through it. This is where the key supplier is handed on to be attached to requests.
    /// </summary>
    private readonly RunPodTransport _transport;
    /// <summary>
    /// Kept only so Dispose can release the client. _ownsClient is true only when the constructor
    /// created the client itself, so a caller-supplied client is left open.
    /// </summary>
    private readonly HttpClient _client;
    private readonly bool _ownsClient;

    /// <summary>
    /// Initializes a control-plane client that owns its <see cref="HttpClient"/>.
    /// </summary>
    /// <param name="key">Supplies the account API key; see <see cref="RunPodTransport"/>.</param>
    /// <param name="retry">The retry policy for reads, or <see langword="null"/> for the
    /// transport's default.</param>
    public RunPodControlClient(Func<RunPodApiKey> key, RunPodRetryPolicy? retry = null)
        : this(CreateDefaultClient(), key, ownsClient: true, retry) { }

    /// <summary>
    /// Initializes a control-plane client over a caller-owned
    /// <see cref="HttpClient"/>, which means the caller is responsible for its
    /// timeouts and handlers.
    /// </summary>
    /// <param name="client">The HTTP client; stored, not disposed.</param>
    /// <param name="key">Supplies the account API key; see <see cref="RunPodTransport"/>.</param>
    /// <param name="retry">The retry policy for reads, or <see langword="null"/> for the
    /// transport's default.</param>
    public RunPodControlClient(HttpClient client, Func<RunPodApiKey> key, RunPodRetryPolicy? retry = null)
        : this(client, key, ownsClient: false, retry) { }

    /// <summary>
    /// Both public constructors funnel here, and ownsClient records whether Dispose may release the
    /// client.
    /// </summary>
    private RunPodControlClient(HttpClient client, Func<RunPodApiKey> key, bool ownsClient, RunPodRetryPolicy? retry)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(key);

        // An explicit base address wins; only a client without one is pointed
        // at the control plane.
        if (client.BaseAddress is null)
        {
            // Set before the transport is created, so every relative path the transport sends,
            // such as "catalog/gpus", resolves under the v2 root. HttpClient cannot send a
            // relative URI when it has no base address.
            client.BaseAddress = BaseAddress;
        }

        _client = client;
        _ownsClient = ownsClient;
        _transport = new RunPodTransport(client, key, retry);
    }

    /// <summary>
    /// Every GPU type available to the account, without any endpoint being
    /// created.
    /// </summary>
    /// <param name="includeAvailability">
    /// Whether to ask for current serverless capacity; <see langword="false"/>
    /// asks for the plain catalogue.
    /// </param>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <returns>The GPU catalogue.</returns>
    public async Task<IReadOnlyList<RunPodGpuType>> ListGpuTypesAsync(
        bool includeAvailability = true,
        CancellationToken cancellationToken = default)
    {
        // With availability, the query also limits the catalogue to the serverless product.
        // Without it, the plain catalogue path carries no query at all.
        string path = includeAvailability
            ? "catalog/gpus?include=AVAILABILITY&product=SERVERLESS"
            : "catalog/gpus";

        string json = await GetAsync(path, cancellationToken).ConfigureAwait(false);
        RunPodGpuListWire list = RunPodJson.Read<RunPodGpuListWire>(json, "the GPU catalogue");
        // A response whose list field is missing or null yields an empty list rather than null, so
        // callers can enumerate without a check.
        return list.Gpus ?? Array.Empty<RunPodGpuType>();
    }

    /// <summary>
    /// Every data centre the account can create an endpoint in, rather than the
    /// small fixed set any region enum would guess at.
    /// </summary>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <returns>The data centres.</returns>
    public async Task<IReadOnlyList<RunPodDataCenter>> ListDataCentersAsync(
        CancellationToken cancellationToken = default)
    {
        string json = await GetAsync("catalog/datacenters", cancellationToken).ConfigureAwait(false);
        RunPodDataCenterListWire list = RunPodJson.Read<RunPodDataCenterListWire>(json, "the data centres");
        // Follows the same null-to-empty rule as the GPU catalogue.
        return list.DataCenters ?? Array.Empty<RunPodDataCenter>();
    }

    /// <summary>
    /// Every serverless endpoint on the account.
    /// </summary>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <returns>The endpoints.</returns>
    /// <remarks>
    /// Follows RunPod's own pagination and refuses a list it cannot see whole:
    /// an endpoint missing from a partial one would be created a second time —
    /// a second billed worker.
    /// </remarks>
    public async Task<IReadOnlyList<RunPodEndpoint>> ListEndpointsAsync(CancellationToken cancellationToken = default)
    {
        // Endpoints from every page accumulate here and are returned only once the last page is
        // confirmed. If any page is refused, the exception discards everything gathered so far.
        var endpoints = new List<RunPodEndpoint>();
        // Holds every cursor already followed, compared ordinally, so a cursor the service repeats
        // is caught before it can loop. The first page is read without a cursor, so nothing enters
        // this set for it.
        var followed = new HashSet<string>(StringComparer.Ordinal);
        string path = "serverless";

        // The loop has no bound of its own; it ends only by returning or by an exception from
        // NextEndpointCursor, which enforces MaximumEndpointListPages. For example, a three-page
        // account reads "serverless", then "serverless?cursor=A", then "serverless?cursor=B", and
        // returns when page 3 says no page follows.
        for (int page = 1; ; page++)
        {
            // Each page is an ordinary GET, so it gets the transport's retry policy, and a retried
            // page keeps the same cursor.
            string json = await GetAsync(path, cancellationToken).ConfigureAwait(false);
            RunPodEndpointListWire list = RunPodJson.Read<RunPodEndpointListWire>(json, "the endpoints");
            endpoints.AddRange(list.Endpoints ?? Array.Empty<RunPodEndpoint>());

            string? cursor = NextEndpointCursor(list.Pagination, page, followed);
            if (cursor is null)
            {
                return endpoints;
            }

            // The cursor is escaped because it goes into the query string; a cursor containing &
            // or = would otherwise split into extra parameters.
            path = $"serverless?cursor={Uri.EscapeDataString(cursor)}";
        }
    }

    /// <summary>
    /// The cursor to follow after one page of <see cref="ListEndpointsAsync"/>,
    /// or a refusal when the answer cannot be trusted to describe the whole list.
    /// </summary>
    /// <param name="pagination">RunPod's answer to the page that was asked for.</param>
    /// <param name="page">The 1-based page the answer belonged to.</param>
    /// <param name="followed">Every cursor a page has entered with; a repeat is never followed.</param>
    /// <returns>The cursor of the page to ask for next, or <see langword="null"/> when this page was the last.</returns>
    /// <exception cref="RunPodException">
    /// The answer had no pagination after an earlier page said another follows,
    /// did not say whether another page follows, said one follows but gave no
    /// cursor or a cursor it had already given, or still had another page after
    /// <see cref="MaximumEndpointListPages"/> pages.
    /// </exception>
    private static string? NextEndpointCursor(
        RunPodPaginationWire? pagination,
        int page,
        HashSet<string> followed)
    {
        // A missing pagination object means the list is not paged, which is accepted only on page
        // 1.
        if (pagination is null)
        {
            // Reaching page 2 or later means the previous answer said another page follows, so a
            // page without pagination contradicts it.
            if (page > 1)
            {
                throw EndpointListRefused(
                    $"answered page {page} with no pagination object, after page {page - 1} said another page follows");
            }

            return null;
        }

        // HasNextPage is nullable. False ends the walk, but null throws rather than being read as
        // false, because stopping there could hide later pages.
        if (pagination.HasNextPage != true)
        {
            if (pagination.HasNextPage is null)
            {
                throw EndpointListRefused(
                    $"answered page {page} without saying whether another page follows");
            }

            return null;
        }

        string? cursor = pagination.NextCursor;
        // A whitespace cursor is treated as no cursor at all.
        if (string.IsNullOrWhiteSpace(cursor))
        {
            throw EndpointListRefused(
                $"said another page follows page {page} but gave no cursor to ask for it with");
        }

        // HashSet.Add returns false on a repeat. With cursor A given on page 1 and A again on page
        // 2, following it would re-read page 2 for ever.
        if (!followed.Add(cursor))
        {
            throw EndpointListRefused(
                $"gave page {page} a cursor it had already given, so following it would read the same pages for ever");
        }

        // Checked only once a valid new cursor exists, so page 100 may still be the last page. If
        // page 100 says another follows, the walk throws instead of reading a 101st page.
        if (page >= MaximumEndpointListPages)
        {
            throw EndpointListRefused(
                $"still had another page after {MaximumEndpointListPages} pages, which no account reaches");
        }

        return cursor;
    }

    /// <summary>
    /// Every refusal becomes RunPodFailure.Unexpected. The reason is spliced between a fixed
    /// opening and a fixed consequence, for example "RunPod's endpoint list gave page 4 a cursor it
    /// had already given, … . The list is not used: …".
    /// </summary>
    private static RunPodException EndpointListRefused(string why)
        => new(
            RunPodFailure.Unexpected,
            "RunPod's endpoint list " + why
            + ". The list is not used: an endpoint missing from a partial one would be created a second time.");

    /// <summary>
    /// One endpoint.
    /// </summary>
    /// <param name="endpointId">The endpoint to read.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <returns>The endpoint.</returns>
    public async Task<RunPodEndpoint> GetEndpointAsync(string endpointId, CancellationToken cancellationToken = default)
    {
        // Null, empty and whitespace ids are rejected before any request. The id is escaped so it
        // stays a single path segment.
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);

        string json = await GetAsync(
            $"serverless/{Uri.EscapeDataString(endpointId)}",
            cancellationToken).ConfigureAwait(false);
        return RunPodJson.Read<RunPodEndpoint>(json, "the endpoint");
    }

    /// <summary>
    /// Creates a serverless endpoint.
    /// </summary>
    /// <param name="request">What to create.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <returns>The created endpoint.</returns>
    /// <remarks>
    /// One request and never a retry: after a timeout <i>before</i> the
    /// response the endpoint may exist, and a second create would make a
    /// second billed endpoint.
    /// </remarks>
    public async Task<RunPodEndpoint> CreateEndpointAsync(
        RunPodCreateEndpoint request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Serialized through the source-generated RunPodJsonContext, so the body carries only what
        // that context describes for the request type.
        string json = JsonSerializer.Serialize(request, RunPodJsonContext.Default.RunPodCreateEndpoint);
        // The POST is sent a single time, and a timeout or transport failure surfaces to the
        // caller instead of being repeated. Whether the create landed can then be learned only by
        // reading the endpoints back.
        string response = await _transport.SendOnceAsync(
            HttpMethod.Post, "serverless", json, synchronous: false, cancellationToken)
            .ConfigureAwait(false);
        return RunPodJson.Read<RunPodEndpoint>(response, "the created endpoint");
    }

    /// <summary>
    /// Updates only the fields <paramref name="update"/> sets, so the absence
    /// of a field leaves the stored value alone.
    /// </summary>
    /// <param name="endpointId">The endpoint to update.</param>
    /// <param name="update">The fields to send.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <returns>The endpoint, as now stored.</returns>
    /// <remarks>
    /// One request and never a retry — a replayed update races a concurrent
    /// writer.
    /// </remarks>
    public async Task<RunPodEndpoint> UpdateEndpointAsync(
        string endpointId,
        RunPodUpdateEndpoint update,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        ArgumentNullException.ThrowIfNull(update);

        // Checked before anything is serialized or sent, so an empty update costs no request and
        // fails with an ArgumentException naming the update parameter.
        if (update.ChangesNothing)
        {
            throw new ArgumentException(
                "An endpoint update that sets nothing would spend a write and change nothing;"
                + " compare with the plan first and send only the difference.",
                nameof(update));
        }

        string json = JsonSerializer.Serialize(update, RunPodJsonContext.Default.RunPodUpdateEndpoint);
        // Sent once, like a create. The response is parsed as the endpoint after the change, not
        // echoed from the request.
        string response = await _transport.SendOnceAsync(
            HttpMethod.Patch, $"serverless/{Uri.EscapeDataString(endpointId)}", json, synchronous: false,
            cancellationToken).ConfigureAwait(false);
        return RunPodJson.Read<RunPodEndpoint>(response, "the updated endpoint");
    }

    /// <summary>
    /// Sets the worker bounds and nothing else.
    /// </summary>
    /// <param name="endpointId">The endpoint to update.</param>
    /// <param name="workers">The scale to set.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <returns>The endpoint, as now stored.</returns>
    /// <remarks>
    /// The same single-shot PATCH as <see cref="UpdateEndpointAsync"/>, with a
    /// body that carries only the worker bounds.
    /// </remarks>
    public async Task<RunPodEndpoint> SetWorkerBoundsAsync(
        string endpointId,
        RunPodWorkerBounds workers,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        ArgumentNullException.ThrowIfNull(workers);

        // Wrapping the bounds in RunPodWorkerPatchWire keeps every other endpoint field out of the
        // body. Unlike UpdateEndpointAsync there is no nothing-to-change check, so the same bounds
        // can be sent again.
        string json = JsonSerializer.Serialize(new RunPodWorkerPatchWire(workers), RunPodJsonContext.Default.RunPodWorkerPatchWire);
        string response = await _transport.SendOnceAsync(
            HttpMethod.Patch, $"serverless/{Uri.EscapeDataString(endpointId)}", json, synchronous: false,
            cancellationToken).ConfigureAwait(false);
        return RunPodJson.Read<RunPodEndpoint>(response, "the updated endpoint");
    }

    /// <summary>
    /// Deletes an endpoint, stopping its billing — the one thing a failed
    /// session must not skip.
    /// </summary>
    /// <param name="endpointId">The endpoint to delete.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    public async Task DeleteEndpointAsync(string endpointId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);

        // Sent once with no body, and the response text is discarded. A failure surfaces as an
        // exception, so a caller that catches it should treat the endpoint as possibly still
        // existing.
        await _transport.SendOnceAsync(
            HttpMethod.Delete, $"serverless/{Uri.EscapeDataString(endpointId)}", null, synchronous: false,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The live workers on one endpoint. A read, so it joins the
    /// transparent-retry set like every other.
    /// </summary>
    /// <param name="endpointId">The endpoint.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <returns>The worker listing.</returns>
    public async Task<RunPodWorkerListing> ListWorkersAsync(
        string endpointId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);

        // The workers path nests under the escaped endpoint id, and as a read it goes through
        // GetAsync and its retry policy.
        string json = await GetAsync($"serverless/{Uri.EscapeDataString(endpointId)}/workers", cancellationToken)
            .ConfigureAwait(false);
        return RunPodJson.Read<RunPodWorkerListing>(json, "the workers");
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // A caller-supplied client is never disposed here; only the client made by
        // CreateDefaultClient is.
        if (_ownsClient)
        {
            _client.Dispose();
        }
    }

    /// <summary>
    /// The single route for reads in this class. Writes bypass it and call SendOnceAsync directly,
    /// so they never retry.
    /// </summary>
    private Task<string> GetAsync(string path, CancellationToken cancellationToken)
        => _transport.GetAsync(path, cancellationToken);

    /// <summary>
    /// Used only by the owning constructor, which is why Dispose may release the client. Its
    /// timeout does not apply when a caller supplies the client.
    /// </summary>
    private static HttpClient CreateDefaultClient() => new()
    {
        BaseAddress = BaseAddress,

        // 60 seconds, not 100: every control call is small.
        Timeout = TimeSpan.FromSeconds(60),
    };
}
