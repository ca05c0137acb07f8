/*
 * Reads what RunPod reports about a serverless endpoint and reshapes it into the Observed records.
 * Health and job timings go through a per-endpoint data client, the worker listing through the
 * account's control client, and worker logs as a raw GET on the transport. Clients passed in are
 * used as they are and never disposed. Anything this client creates itself (the HTTP client, one
 * control client, one data client per endpoint) is kept and released by Dispose. One lock guards
 * the owned control and data clients, so concurrent reads for the same endpoint share one client.
 */
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod.Observability;

/// <summary>Reads the endpoint's Health, whose worker counts RunPod recomputes on every call, the endpoint's worker listing, one worker's logs, and a job's timings. The worker logs are a GET through <see cref="RunPodTransport"/>; the health and job timings are read through the endpoint's data client and the worker listing through the control client.</summary>
public sealed class EndpointObservabilityClient : IEndpointObservability, IDisposable
{
    /// <summary>
    /// Bound to one endpoint; DataFor uses it only for reads naming that same endpoint.
    /// </summary>
    private readonly IRunPodDataApi? _data;
    private readonly IRunPodControlApi? _control;
    /// <summary>
    /// Also feeds the transport and any owned control client, so worker logs and the listing use
    /// this key.
    /// </summary>
    private readonly Func<RunPodApiKey> _key;
    private readonly Func<RunPodApiKey>? _dataKey;
    private readonly RunPodTransport _transport;
    /// <summary>
    /// Set only when this client created the HTTP client; a caller's HTTP client is left for the
    /// caller to dispose.
    /// </summary>
    private readonly HttpClient? _ownedControlHttp;
    /// <summary>
    /// Guards both _ownedControl and _ownedData, during creation and during Dispose.
    /// </summary>
    private readonly object _ownedGate = new();
    private RunPodControlClient? _ownedControl;
    /// <summary>
    /// Keyed by endpoint identifier compared ordinally, the same comparison DataFor uses against
    /// the given data client.
    /// </summary>
    private readonly Dictionary<string, RunPodDataClient> _ownedData = new(StringComparer.Ordinal);

    /// <summary>A client which owns its HTTP, control and data clients and reads its key from the environment.</summary>
    public EndpointObservabilityClient()
        : this(null, null, null, static () => RunPodApiKey.FromEnvironment("RUNPOD_API_KEY"))
    {
    }

    /// <param name="data">The data client of one endpoint, or <see langword="null"/> to read every endpoint through an owned client per endpoint named. A client of a different endpoint is passed over; each owned client is disposed with this client.</param>
    /// <param name="control">The control client of the account, or <see langword="null"/> for an owned one.</param>
    /// <param name="controlHttp">The HTTP client worker log reads travel on, or <see langword="null"/> for an owned one. Where one is given without a base address, it is given RunPod's control address.</param>
    /// <param name="key">Asked at the moment of each request; <see langword="null"/> reads the key from the environment.</param>
    /// <param name="retry">The transport's transient-retry policy; null for the transport's default.</param>
    /// <param name="dataKey">The key supplied to each owned data client, or <see langword="null"/> to use <paramref name="key"/> for both; an explicitly given <paramref name="data"/> client is used as it is.</param>
    public EndpointObservabilityClient(IRunPodDataApi? data, IRunPodControlApi? control, HttpClient? controlHttp, Func<RunPodApiKey> key, RunPodRetryPolicy? retry = null, Func<RunPodApiKey>? dataKey = null)
    {
        _data = data;
        _control = control;
        // A null key from a caller falls back to the same environment reader the parameterless
        // constructor uses.
        _key = key ?? (static () => RunPodApiKey.FromEnvironment("RUNPOD_API_KEY"));
        _dataKey = dataKey;

        // Without a client given, an owned one with the control API's base address and a sixty-second timeout.
        if (controlHttp is null)
        {
            _ownedControlHttp = new HttpClient { BaseAddress = RunPodControlClient.BaseAddress, Timeout = TimeSpan.FromSeconds(60) };
            // The transport always takes the control key, never the data key, because the logs
            // route sits under the control address.
            _transport = new RunPodTransport(_ownedControlHttp, _key, retry);
        }
        else
        {
            // Only fills a missing base address, which changes the caller's HttpClient. An address
            // already set is kept, and the relative logs path resolves against it.
            controlHttp.BaseAddress ??= RunPodControlClient.BaseAddress;
            _transport = new RunPodTransport(controlHttp, _key, retry);
        }
    }

    /// <summary>The state RunPod reports for one endpoint — its worker counts at every status and its job counts — from exactly one read.</summary>
    public async Task<ObservedHealth> ReadHealthAsync(string endpointId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);

        // One health call feeds every count, so the job and worker figures describe the same
        // moment.
        var health = await DataFor(endpointId).GetHealthAsync(cancellationToken).ConfigureAwait(false);
        return new ObservedHealth(
            endpointId,
            new ObservedJobCounts(health.Jobs.Completed, health.Jobs.Failed, health.Jobs.InProgress, health.Jobs.InQueue, health.Jobs.Retried),
            new ObservedWorkerCounts(
                health.Workers.Idle,
                health.Workers.Initializing,
                health.Workers.Ready,
                health.Workers.Running,
                health.Workers.Throttled,
                health.Workers.Unhealthy));
    }

    /// <summary>The endpoint's worker records — each worker's identifier, status, GPU type identifier, data-centre identifier, uptime, staleness flag and version, as the wire reports them — with the listing's summary and the endpoint version, from one read of the control API's workers route.</summary>
    public async Task<ObservedWorkerListing> ReadWorkersAsync(string endpointId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);

        var reading = await ControlFor().ListWorkersAsync(endpointId, cancellationToken).ConfigureAwait(false);
        // The summary stays null when the reading has none, rather than being built from zeros.
        var summary = reading.Summary is { } counted
            ? new ObservedWorkerSummary(counted.Running, counted.Idle, counted.Initializing, counted.Throttled, counted.Unhealthy, counted.Total)
            : null;
        // Each worker's status goes through Map; every other field is copied as the wire gives it.
        IReadOnlyList<ObservedWorker> workers = [.. from worker in reading.Workers
            select new ObservedWorker(worker.Id, Map(worker.Status), worker.GpuTypeId, worker.DataCenterId, worker.UptimeSeconds, worker.IsStale, worker.Version)];
        return new ObservedWorkerListing(reading.EndpointVersion, summary, workers);
    }

    /// <summary>One worker's logs — <c>GET serverless/{endpointId}/workers/{workerId}/logs</c> — as the text the transport returns.</summary>
    public async Task<ObservedWorkerLogs> ReadWorkerLogsAsync(string endpointId, string workerId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        ArgumentException.ThrowIfNullOrWhiteSpace(workerId);

        // Both identifiers are escaped, so a slash or question mark in one cannot change which
        // route is requested.
        var path = $"serverless/{Uri.EscapeDataString(endpointId)}/workers/{Uri.EscapeDataString(workerId)}/logs";
        var text = await _transport.GetAsync(path, cancellationToken).ConfigureAwait(false);
        return new ObservedWorkerLogs(endpointId, workerId, text);
    }

    /// <summary>A job's delay and execution times, from the job's status record.</summary>
    public async Task<ObservedJobTimings> ReadJobTimingsAsync(string endpointId, string jobId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);

        // Reads the job's status record and keeps only its two timing fields.
        var status = await DataFor(endpointId).GetStatusAsync(jobId, cancellationToken).ConfigureAwait(false);
        return new ObservedJobTimings(status.DelayTime, status.ExecutionTime);
    }

    /// <summary>Releases the owned HTTP client, the owned control client and each owned data client.</summary>
    public void Dispose()
    {
        // Disposed outside the lock. The given data and control clients are never touched here.
        _ownedControlHttp?.Dispose();
        lock (_ownedGate)
        {
            _ownedControl?.Dispose();
            _ownedControl = null;
            foreach (var client in _ownedData.Values)
            {
                client.Dispose();
            }

            // Cleared, and the control client nulled above, so a second Dispose does not dispose
            // the same clients again.
            _ownedData.Clear();
        }
    }

    /// <summary>RunPod's per-worker statuses mapped onto the domain's observed statuses; any other status lands on <see cref="ObservedWorkerStatus.Unknown"/>.</summary>
    internal static ObservedWorkerStatus Map(RunPodWorkerStatus status) => status switch
    {
        RunPodWorkerStatus.Running => ObservedWorkerStatus.Running,
        RunPodWorkerStatus.Idle => ObservedWorkerStatus.Idle,
        RunPodWorkerStatus.Initializing => ObservedWorkerStatus.Initializing,
        RunPodWorkerStatus.Throttled => ObservedWorkerStatus.Throttled,
        RunPodWorkerStatus.Unhealthy => ObservedWorkerStatus.Unhealthy,
        _ => ObservedWorkerStatus.Unknown,
    };

    /// <summary>The data client for the endpoint a read names: the one given when it is that endpoint's, an already-created owned client otherwise, and a new owned client — created once, then kept — for any other, so a polling caller creates no client per call.</summary>
    internal IRunPodDataApi DataFor(string endpointId)
    {
        // Compared ordinally, so a given client for endpoint "abc" is not used for "ABC"; that
        // read gets an owned client instead.
        if (_data is not null && string.Equals(_data.EndpointId, endpointId, StringComparison.Ordinal))
        {
            return _data;
        }

        // The lookup and the add share one lock, so two concurrent first reads of an endpoint
        // cannot both create a client.
        lock (_ownedGate)
        {
            if (_ownedData.TryGetValue(endpointId, out var existing))
            {
                return existing;
            }

            // Owned data clients use the data key when one was given. The given data client keeps
            // whatever key it was built with.
            var created = new RunPodDataClient(endpointId, _dataKey ?? _key);
            _ownedData.Add(endpointId, created);
            return created;
        }
    }

    /// <summary>The key source behind the control reads.</summary>
    internal Func<RunPodApiKey> ControlKeyReader => _key;

    /// <summary>The key source behind the owned data clients: the data key when one was given, otherwise <see cref="ControlKeyReader"/>'s.</summary>
    internal Func<RunPodApiKey> DataKeyReader => _dataKey ?? _key;

    /// <summary>The control client behind every control read: the one given, or an owned one created once, on the first read.</summary>
    internal IRunPodControlApi ControlFor()
    {
        // A given control client is returned without locking, since it is never replaced.
        if (_control is not null)
        {
            return _control;
        }

        lock (_ownedGate)
        {
            // Created on first use under the lock, so concurrent first reads share one client. It
            // takes the control key, not the data key.
            return _ownedControl ??= new RunPodControlClient(_key);
        }
    }
}
