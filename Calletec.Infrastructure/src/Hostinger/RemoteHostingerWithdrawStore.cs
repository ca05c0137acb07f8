/*
 * Decides whether the hosting offer is withdrawn. An environment variable takes precedence over a
 * JSON status document fetched over HTTP. CheckWithdrawnAsync does the fetch and caches the parsed
 * answer under a lock, while IsWithdrawn never touches the network and reads only the environment
 * or that cache. IsWithdrawn therefore reports false until a check has succeeded, and a failed
 * fetch leaves the cached answer as it was.
 */
using System.Net.Http;
using System.Text.Json;
using Calletec.Infrastructure.Http;

namespace Calletec.Infrastructure.Hostinger;

/// <summary>Remote withdraw flag from a static JSON file.</summary>
public sealed class RemoteHostingerWithdrawStore : IHostingerRemoteWithdrawStore
{
    public const string EnvironmentVariable = "CALLETEC_HOSTINGER_WITHDRAWN";
    public const string LegacyEnvironmentVariable = "HOSTINGER_REMOTE_WITHDRAWN";
    public const string DefaultStatusUrl = "https://downloads.vendor.example/flags/hostinger-withdraw.json";

    private readonly HttpClient _client;
    private readonly string _statusUrl;
    private readonly Lock _gate = new();
    private bool? _cachedWithdrawn;

    public RemoteHostingerWithdrawStore(HttpClient? client = null, string? statusUrl = null)
    {
        _client = client ?? CreateClient();
        // A null, empty or whitespace URL falls back to the default status document.
        _statusUrl = string.IsNullOrWhiteSpace(statusUrl) ? DefaultStatusUrl : statusUrl;
    }

    internal static HttpClient CreateClient() => CalletecUserAgent.CreateClient(
        timeout: TimeSpan.FromSeconds(10));

    public bool IsWithdrawn
    {
        get
        {
            if (TryReadEnvironment(out bool envWithdrawn))
            {
                return envWithdrawn;
            }

            lock (_gate)
            {
                // A null cache means no check has succeeded yet, which reads as not withdrawn.
                return _cachedWithdrawn ?? false;
            }
        }
    }

    public async Task<bool> CheckWithdrawnAsync(CancellationToken cancellationToken = default)
    {
        // Caching the environment answer means IsWithdrawn keeps returning it if the variable is
        // later removed.
        if (TryReadEnvironment(out bool envWithdrawn))
        {
            lock (_gate)
            {
                _cachedWithdrawn = envWithdrawn;
            }

            return envWithdrawn;
        }

        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, _statusUrl);
            using HttpResponseMessage response = await _client
                .SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
            // A non-success status neither caches nor throws; it falls through to the last cached
            // value.
            if (response.IsSuccessStatusCode)
            {
                string text = await response.Content
                    .ReadAsStringAsync(cancellationToken)
                    .ConfigureAwait(false);
                bool withdrawn = ParseWithdrawn(text);
                lock (_gate)
                {
                    _cachedWithdrawn = withdrawn;
                }

                return withdrawn;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException
            or IOException
            or TaskCanceledException
            or JsonException)
        {
            // Unreachable endpoint uses last cached value (default false).
        }

        // Reached after a non-success status or a caught failure, including a timed-out or
        // canceled request, so cancellation returns the cached value instead of throwing.
        lock (_gate)
        {
            return _cachedWithdrawn ?? false;
        }
    }

    private static bool TryReadEnvironment(out bool withdrawn)
    {
        // The legacy variable is read only when the first is unset; a whitespace-only first
        // variable still wins and counts as absent.
        string? raw = System.Environment.GetEnvironmentVariable(EnvironmentVariable)
            ?? System.Environment.GetEnvironmentVariable(LegacyEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(raw))
        {
            withdrawn = false;
            return false;
        }

        // Any other non-blank value, such as "0" or "no", counts as a set variable that says not
        // withdrawn, and the remote check is then skipped.
        withdrawn = string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase)
            || string.Equals(raw, "withdrawn", StringComparison.OrdinalIgnoreCase);
        return true;
    }

    /// <summary>
    /// Accepts an object with a "withdrawn" property, an object with a "status" property, a bare
    /// JSON true, or unparsable plain text; every other shape means not withdrawn.
    /// </summary>
    private static bool ParseWithdrawn(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(text);
            JsonElement root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // "withdrawn" takes precedence over "status"; a string value counts only as "true"
                // or "withdrawn", so "yes" here gives false.
                if (root.TryGetProperty("withdrawn", out JsonElement withdrawnEl))
                {
                    return withdrawnEl.ValueKind switch
                    {
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.String => string.Equals(withdrawnEl.GetString(), "true", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(withdrawnEl.GetString(), "withdrawn", StringComparison.OrdinalIgnoreCase),
                        _ => false,
                    };
                }

                if (root.TryGetProperty("status", out JsonElement statusEl)
                    && statusEl.ValueKind == JsonValueKind.String)
                {
                    return string.Equals(
                        statusEl.GetString(),
                        "withdrawn",
                        StringComparison.OrdinalIgnoreCase);
                }
            }
            else if (root.ValueKind == JsonValueKind.True)
            {
                return true;
            }
        }
        catch (JsonException)
        {
            // Non-JSON text such as an unquoted withdrawn gives true, whereas the quoted JSON
            // string "true" is a string root and ends at the final false.
            return string.Equals(text.Trim(), "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text.Trim(), "withdrawn", StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }
}
