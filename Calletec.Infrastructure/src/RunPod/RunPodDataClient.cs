/*
 * Talks to a single serverless endpoint's job API. The endpoint id is fixed at construction and
 * escaped into the client's base address, so relative paths such as "run", "status/…" and "health"
 * land under that endpoint. Status and health reads go through the transport's retrying GetAsync.
 * Submissions, cancels, retries and purges go through SendOnceAsync and are never replayed. Both
 * submit methods share SubmitAsync, which wraps the input and policy in one wire body. Each
 * response string is parsed with RunPodJson.Read, and Dispose releases the HttpClient only when
 * this instance created it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// The data plane of one serverless endpoint (<c>https://api.runpod.ai/v2/{endpointId}/</c>):
/// jobs, their statuses, cancellation and the endpoint's own counts.
/// </summary>
/// <remarks>
/// <para>
/// This type exists so the endpoint identifier is bound once. Every value a
/// training session sends belongs to one endpoint, and a job id is only
/// meaningful within the endpoint that issued it.
/// </para>
/// <para>
/// Authentication and retries are identical to
/// <see cref="RunPodControlClient"/> and come from <see cref="RunPodTransport"/>.
/// </para>
/// </remarks>
public sealed class RunPodDataClient : IRunPodDataApi, IDisposable
{
    /// <summary>The RunPod serverless data-plane origin.</summary>
    /// <remarks>CALLETEC_RUNPOD_DATA_URL points it elsewhere (a stand-in on this machine).</remarks>
    public static readonly string Host = System.Environment.GetEnvironmentVariable("CALLETEC_RUNPOD_DATA_URL") is { Length: > 0 } url ? url : "https://api.runpod.ai/v2/";

    /// <summary>
    /// One transport per instance, bound to this client's HttpClient and key supplier; every
    /// request passes through it.
    /// </summary>
    private readonly RunPodTransport _transport;
    /// <summary>
    /// Retained only for Dispose, which releases the client when _ownsClient is true, that is, when
    /// it came from CreateDefaultClient.
    /// </summary>
    private readonly HttpClient _client;
    private readonly bool _ownsClient;

    /// <summary>
    /// Initializes a data-plane client for one endpoint, owning its
    /// <see cref="HttpClient"/>.
    /// </summary>
    /// <param name="endpointId">The serverless endpoint the jobs belong to.</param>
    /// <param name="key">Supplies the account API key; see <see cref="RunPodTransport"/>.</param>
    /// <param name="retry">The retry policy for reads, or <see langword="null"/> for the transport's default.</param>
    public RunPodDataClient(string endpointId, Func<RunPodApiKey> key, RunPodRetryPolicy? retry = null)
        : this(endpointId, CreateDefaultClient(endpointId), key, ownsClient: true, retry) { }

    /// <summary>
    /// Initializes a data-plane client for one endpoint over a caller-owned
    /// <see cref="HttpClient"/>, which means the caller is responsible for its
    /// timeouts and handlers.
    /// </summary>
    /// <param name="endpointId">The serverless endpoint the jobs belong to.</param>
    /// <param name="client">The HTTP client; stored, not disposed.</param>
    /// <param name="key">Supplies the account API key; see <see cref="RunPodTransport"/>.</param>
    /// <param name="retry">The retry policy for reads, or <see langword="null"/> for the transport's default.</param>
    public RunPodDataClient(string endpointId, HttpClient client, Func<RunPodApiKey> key, RunPodRetryPolicy? retry = null)
        : this(endpointId, client, key, ownsClient: false, retry) { }

    /// <summary>
    /// Both public constructors end here. On the owning path the id was already checked by
    /// BaseAddressFor while the client was being created; it is checked again here for the
    /// caller-owned path.
    /// </summary>
    private RunPodDataClient(string endpointId, HttpClient client, Func<RunPodApiKey> key, bool ownsClient, RunPodRetryPolicy? retry)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(key);

        // Stored as given, unescaped; only the base address carries the escaped form.
        EndpointId = endpointId;

        // An explicit base address wins; only a client without one is pointed
        // at this endpoint's data plane.
        if (client.BaseAddress is null)
        {
            // Without a base address, paths such as "run" or "status/x" would have nothing to
            // resolve against. A caller's existing base address is kept as it is.
            client.BaseAddress = BaseAddressFor(endpointId);
        }

        _client = client;
        _ownsClient = ownsClient;
        _transport = new RunPodTransport(client, key, retry);
    }

    /// <summary>The endpoint this client is bound to.</summary>
    public string EndpointId { get; }

    /// <summary>
    /// The base URI for <paramref name="endpointId"/>'s data plane.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The trailing slash is load-bearing: request paths are relative to this
    /// URI, and without it the endpoint segment would be replaced rather than
    /// extended.
    /// </para>
    /// <para>
    /// The identifier is escaped, so a value that was never a plain endpoint
    /// identifier cannot turn this into a different origin.
    /// </para>
    /// </remarks>
    public static Uri BaseAddressFor(string endpointId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);

        // Escaping keeps the id a single path segment: an id of "a/b" becomes "a%2Fb", so it
        // cannot add segments or reach another origin. The trailing slash then lets "run" resolve
        // beneath it.
        return new Uri($"{Host}{Uri.EscapeDataString(endpointId)}/");
    }

    /// <summary>
    /// Submits a job and returns at once, with an identifier to poll or cancel.
    /// </summary>
    /// <param name="input">The task-specific input; sent verbatim as the RunPod <c>input</c> object.</param>
    /// <param name="policy">The per-job policy; see <see cref="RunPodJobPolicy.Default"/>.</param>
    /// <param name="cancellationToken">Cancels the request; the job may still be running remotely — use <see cref="CancelAsync"/>.</param>
    /// <returns>The queued submission.</returns>
    public async Task<RunPodJobSubmission> RunAsync(
        JsonElement input,
        RunPodJobPolicy? policy = null,
        CancellationToken cancellationToken = default)
    {
        // A null policy becomes RunPodJobPolicy.Default before submission. RunSyncAsync does not
        // do this and passes its policy on as given.
        policy ??= RunPodJobPolicy.Default;
        string json = await SubmitAsync("run", input, policy, synchronous: false, cancellationToken).ConfigureAwait(false);
        return RunPodJson.Read<RunPodJobSubmission>(json, "the submitted job");
    }

    /// <summary>
    /// Runs a job and waits for its outcome within the endpoint’s own window.
    /// </summary>
    /// <param name="input">The task-specific input; sent verbatim as the RunPod <c>input</c> object.</param>
    /// <param name="policy">The per-job policy, or <see langword="null"/>.</param>
    /// <param name="cancellationToken">Cancels the wait; the job may still be running remotely — use <see cref="CancelAsync"/>.</param>
    /// <returns>The job’s outcome, which is not always terminal.</returns>
    public async Task<RunPodJobStatus> RunSyncAsync(
        JsonElement input,
        RunPodJobPolicy? policy = null,
        CancellationToken cancellationToken = default)
    {
        // This is the only call that passes synchronous: true. The response is read as a job
        // status, which may still be non-terminal if the job outlasts the wait.
        string json = await SubmitAsync("runsync", input, policy, synchronous: true, cancellationToken)
            .ConfigureAwait(false);
        return RunPodJson.Read<RunPodJobStatus>(json, "the synchronous job");
    }

    /// <summary>
    /// Polls one job.
    /// </summary>
    /// <param name="jobId">The identifier returned by <see cref="RunAsync"/> or <see cref="RunSyncAsync"/>.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    public async Task<RunPodJobStatus> GetStatusAsync(string jobId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);

        // The job id is escaped into one segment under "status", and as a read the request may be
        // retried by the transport's policy.
        string json = await _transport.GetAsync($"status/{Uri.EscapeDataString(jobId)}", cancellationToken).ConfigureAwait(false);
        return RunPodJson.Read<RunPodJobStatus>(json, "the job status");
    }

    /// <summary>
    /// Cancels one job.
    /// </summary>
    /// <param name="jobId">The identifier to cancel.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <remarks>Posts once and never replays.</remarks>
    public async Task<RunPodJobStatus> CancelAsync(string jobId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);

        // Sent once with no body. The response is the job's status after the cancel request.
        string json = await _transport
            .SendOnceAsync(HttpMethod.Post, $"cancel/{Uri.EscapeDataString(jobId)}", body: null, synchronous: false, cancellationToken)
            .ConfigureAwait(false);
        return RunPodJson.Read<RunPodJobStatus>(json, "the cancelled job");
    }

    /// <summary>
    /// Re-queues a failed or timed-out job as a new, independent job.
    /// </summary>
    /// <param name="jobId">The identifier to retry.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <returns>The new submission; the original is unchanged.</returns>
    /// <remarks>Posts once and never replays.</remarks>
    public async Task<RunPodJobSubmission> RetryAsync(string jobId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);

        // Sent once, since a replay would queue yet another new job. The response describes the
        // new submission, not the original.
        string json = await _transport
            .SendOnceAsync(HttpMethod.Post, $"retry/{Uri.EscapeDataString(jobId)}", body: null, synchronous: false, cancellationToken)
            .ConfigureAwait(false);
        return RunPodJson.Read<RunPodJobSubmission>(json, "the retried job");
    }

    /// <summary>
    /// Empties the endpoint’s queue, leaving running jobs alone.
    /// </summary>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <remarks>Posts once and never replays.</remarks>
    public async Task<RunPodPurgeResult> PurgeQueueAsync(CancellationToken cancellationToken = default)
    {
        // Takes no job id: the path is relative to the endpoint base, so it acts on this
        // endpoint's queue. It is sent once.
        string json = await _transport
            .SendOnceAsync(HttpMethod.Post, "purge-queue", body: null, synchronous: false, cancellationToken)
            .ConfigureAwait(false);
        return RunPodJson.Read<RunPodPurgeResult>(json, "the purge result");
    }

    /// <summary>
    /// The endpoint’s own job and worker counts.
    /// </summary>
    /// <param name="cancellationToken">Cancels the request.</param>
    public async Task<RunPodHealth> GetHealthAsync(CancellationToken cancellationToken = default)
    {
        // A read, so transient failures may be retried by the transport's policy.
        string json = await _transport.GetAsync("health", cancellationToken).ConfigureAwait(false);
        return RunPodJson.Read<RunPodHealth>(json, "the endpoint health");
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // A caller-supplied client is left open.
        if (_ownsClient)
        {
            _client.Dispose();
        }
    }

    private Task<string> SubmitAsync(
        string path, JsonElement input, RunPodJobPolicy? policy, bool synchronous, CancellationToken cancellationToken)
    {
        // The webhook is always null, so outcomes are learned only by polling or from the runsync
        // response. The policy goes through RunPodPolicyWire.From, which receives null from
        // RunSyncAsync when no policy was given.
        var body = new RunPodSubmitWire(input, RunPodPolicyWire.From(policy), Webhook: null);
        string json = JsonSerializer.Serialize(body, RunPodJsonContext.Default.RunPodSubmitWire);
        // Both "run" and "runsync" are single-shot, because a repeated submission would queue a
        // second job.
        return _transport.SendOnceAsync(HttpMethod.Post, path, json, synchronous, cancellationToken);
    }

    /// <summary>
    /// Only the owning constructor uses this. A caller-supplied client keeps its own timeout, which
    /// then bounds how long runsync can wait.
    /// </summary>
    private static HttpClient CreateDefaultClient(string endpointId) => new()
    {
        BaseAddress = BaseAddressFor(endpointId),

        // Longer than the control plane's: runsync holds the request open
        // while the job runs.
        Timeout = TimeSpan.FromMinutes(5),
    };
}
