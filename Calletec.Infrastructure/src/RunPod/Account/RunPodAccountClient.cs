/*
 * Reads the RunPod account's balance over the control plane with the account key, read when the
 * call is made. AccountReadKey says which stored key that is.
 */
using System.Text.Json;

namespace Calletec.Infrastructure.RunPod.Account;

/// <summary>
/// Requests go through a RunPodTransport built on the same HttpClient, and the key is handed to it
/// as a function rather than a captured value.
/// </summary>
public sealed class RunPodAccountClient : IRunPodAccountApi, IDisposable
{
    private readonly HttpClient _client;
    private readonly bool _ownsClient;
    private readonly RunPodTransport _transport;

    /// <summary>
    /// Builds and owns its own HttpClient with the control-plane base address and a 30-second
    /// timeout; Dispose releases it.
    /// </summary>
    public RunPodAccountClient(Func<RunPodApiKey> key, RunPodRetryPolicy? retry = null)
        : this(new HttpClient { BaseAddress = RunPodControlClient.BaseAddress, Timeout = TimeSpan.FromSeconds(30) }, key, true, retry)
    {
    }

    /// <summary>
    /// The caller's client is borrowed and never disposed here.
    /// </summary>
    public RunPodAccountClient(HttpClient client, Func<RunPodApiKey> key, RunPodRetryPolicy? retry = null)
        : this(client, key, false, retry)
    {
    }

    private RunPodAccountClient(HttpClient client, Func<RunPodApiKey> key, bool ownsClient, RunPodRetryPolicy? retry)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(key);
        // BaseAddress is filled only when the caller left it unset, so a client pointed elsewhere
        // keeps its address. The relative path "user/balance" resolves against it.
        client.BaseAddress ??= RunPodControlClient.BaseAddress;
        _client = client;
        _ownsClient = ownsClient;
        _transport = new RunPodTransport(client, key, retry);
    }

    public async Task<decimal> GetBalanceUsdAsync(CancellationToken cancellationToken = default)
    {
        var json = await _transport.GetAsync("user/balance", cancellationToken).ConfigureAwait(false);
        try
        {
            using var document = JsonDocument.Parse(json);
            // The root needs a numeric "balance" property: {"balance": 12.5} gives 12.5m, while a
            // missing field or a string such as "12.5" throws Unexpected. That RunPodException is
            // not a JsonException, so it passes the catch below unwrapped.
            return document.RootElement.TryGetProperty("balance", out var balance) && balance.ValueKind == JsonValueKind.Number
                ? balance.GetDecimal()
                : throw new RunPodException(RunPodFailure.Unexpected, "RunPod's answer for the balance held no balance.");
        }
        catch (JsonException ex)
        {
            throw new RunPodException(RunPodFailure.Unexpected, "RunPod returned a body for the balance that could not be read.", innerException: ex);
        }
    }

    public void Dispose()
    {
        if (_ownsClient)
            _client.Dispose();
    }
}

/// <summary>The key the account's balance is read with: the account (provisioning) key.</summary>
public static class AccountReadKey
{
    public static RunPodApiKey Resolve(IProviderKeyStore keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Unlike ControlPlaneReadKey there is no RUNPOD_API_KEY fallback; with nothing stored,
        // this returns whatever GetRunPod gives for an empty store.
        return keys.GetRunPod(ProviderKeyKind.Provisioning);
    }
}
