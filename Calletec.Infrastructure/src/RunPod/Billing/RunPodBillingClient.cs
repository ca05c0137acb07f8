/*
 * Fetches one page of RunPod serverless billing for a query by sending its relative path through
 * RunPodTransport, which carries the key and retry policy, and parsing the returned body into a
 * ServerlessBillingPage. The client either creates its own HttpClient, which it later disposes, or
 * uses an injected one, which the caller must dispose.
 */
using System.Net.Http;

namespace Calletec.Infrastructure.RunPod.Billing;

/// <summary>
/// RunPodBillingClient is the production <see cref="IRunPodBillingApi"/>: the read-only RunPod serverless
/// billing call over a named process-injected HttpClient (<see cref="HttpClientKey"/>) riding the owned
/// <see cref="RunPodTransport"/>: host, base path, bearer key and bounded retry. Only
/// ServerlessBillingPage.Rows is the billing fact; the Metadata block is query echo and totals.
/// </summary>
public sealed class RunPodBillingClient : IRunPodBillingApi, IDisposable
{
    /// <summary>The named HttpClient the composition registers and injects; never an ambient resolution.</summary>
    public const string HttpClientKey = "runpod-billing-http";

    /// <summary>RunPod's v2 host.</summary>
    public static readonly Uri BaseAddress = RunPodControlClient.BaseAddress;

    private readonly RunPodTransport _transport;
    private readonly HttpClient _client;
    private readonly bool _ownsClient;

    public RunPodBillingClient(Func<RunPodApiKey> key, RunPodRetryPolicy? retry = null)
        : this(CreateDefaultClient(), key, ownsClient: true, retry)
    {
    }

    public RunPodBillingClient(HttpClient client, Func<RunPodApiKey> key, RunPodRetryPolicy? retry = null)
        : this(client, key, ownsClient: false, retry)
    {
    }

    private RunPodBillingClient(HttpClient client, Func<RunPodApiKey> key, bool ownsClient, RunPodRetryPolicy? retry)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(key);

        // Only fills an unset base address, so an injected client keeps its own, and relative
        // query paths resolve against whichever address is set.
        client.BaseAddress ??= BaseAddress;
        _client = client;
        _ownsClient = ownsClient;
        _transport = new RunPodTransport(client, key, retry);
    }

    /// <inheritdoc />
    public async Task<ServerlessBillingPage> GetServerlessAsync(ServerlessBillingQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        var body = await _transport.GetAsync(query.ToRelativePath(), cancellationToken).ConfigureAwait(false);
        return BillingJson.Read<ServerlessBillingPage>(body, "serverless billing");
    }

    public void Dispose()
    {
        // Disposes only a client this instance created, so disposing it never breaks a shared
        // injected client.
        if (_ownsClient)
        {
            _client.Dispose();
        }
    }

    /// <summary>
    /// The client created here gets a 60-second timeout instead of HttpClient's default.
    /// </summary>
    private static HttpClient CreateDefaultClient() =>
        new() { BaseAddress = BaseAddress, Timeout = TimeSpan.FromSeconds(60) };
}
