/*
 * The Hostinger VPS API: the account's virtual machines, starting and stopping one, and the
 * Docker project the runner is deployed as. The token is read per call, so a token saved later
 * is used without rebuilding the client.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;

namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// Every call goes through HostingerApi.SendAsync with the token delegate, so authorisation and
/// refusal handling are shared by all endpoints here, and any JSON read is turned into
/// HostingerVirtualMachine records by Machine.
/// </summary>
public sealed class HostingerVpsClient : IHostingerVpsApi
{
    private readonly HttpClient _http;
    private readonly Func<HostingerApiKey> _token;

    public HostingerVpsClient(Func<HostingerApiKey> token, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(token);
        _token = token;
        _http = HostingerApi.CreateClient(timeout);
    }

    public async Task<IReadOnlyList<HostingerVirtualMachine>> ListVirtualMachinesAsync(CancellationToken cancellationToken = default)
    {
        using var document = await ReadAsync("api/vps/v1/virtual-machines", cancellationToken).ConfigureAwait(false);
        // The list may come either wrapped in an object's data property or as a bare array; the
        // code accepts both shapes.
        var root = document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("data", out var data)
            ? data
            : document.RootElement;
        // Any root that is not an array gives an empty list rather than an error.
        return root.ValueKind == JsonValueKind.Array ? [.. root.EnumerateArray().Select(Machine)] : [];
    }

    public async Task<HostingerVirtualMachine> GetVirtualMachineAsync(int virtualMachineId, CancellationToken cancellationToken = default)
    {
        using var document = await ReadAsync(MachinePath(virtualMachineId), cancellationToken).ConfigureAwait(false);
        // The single-machine answer is read as the machine object itself, with no data wrapper
        // unwrapped.
        return Machine(document.RootElement);
    }

    public Task StartVirtualMachineAsync(int virtualMachineId, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, MachinePath(virtualMachineId) + "/start", null, cancellationToken);

    public Task StopVirtualMachineAsync(int virtualMachineId, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, MachinePath(virtualMachineId) + "/stop", null, cancellationToken);

    public Task DeployRunnerProjectAsync(int virtualMachineId, string projectName, string composeContent, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectName);
        ArgumentException.ThrowIfNullOrWhiteSpace(composeContent);
        // The compose text is sent as the content field beside project_name in a JSON body, for
        // example {"project_name":"p","content":"services: ..."}.
        return SendAsync(HttpMethod.Post, MachinePath(virtualMachineId) + "/docker",
            JsonContent.Create(new Dictionary<string, string> { ["project_name"] = projectName, ["content"] = composeContent }),
            cancellationToken);
    }

    public Task DeleteRunnerProjectAsync(int virtualMachineId, string projectName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectName);
        // The project name is escaped into the path, and the /down suffix takes the project down
        // rather than deleting the machine.
        return SendAsync(HttpMethod.Delete, MachinePath(virtualMachineId) + "/docker/" + Uri.EscapeDataString(projectName) + "/down", null, cancellationToken);
    }

    /// <summary>
    /// The id is formatted with the invariant culture, so 1234 always gives
    /// api/vps/v1/virtual-machines/1234.
    /// </summary>
    private static string MachinePath(int id) => "api/vps/v1/virtual-machines/" + id.ToString(CultureInfo.InvariantCulture);

    private async Task SendAsync(HttpMethod method, string path, HttpContent? body, CancellationToken cancellationToken)
    {
        using var response = await HostingerApi.SendAsync(_http, _token, method, path, body, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The response is disposed when this method returns, while the JsonDocument is returned to the
    /// caller, who disposes it through using.
    /// </summary>
    private async Task<JsonDocument> ReadAsync(string path, CancellationToken cancellationToken)
    {
        using var response = await HostingerApi.SendAsync(_http, _token, HttpMethod.Get, path, null, cancellationToken).ConfigureAwait(false);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    internal static HostingerVirtualMachine Machine(JsonElement vm)
    {
        // A missing or non-integer id becomes 0, and a missing or non-string hostname becomes an
        // empty string, so a partial record still parses.
        var id = vm.TryGetProperty("id", out var idValue) && idValue.TryGetInt32(out var parsed) ? parsed : 0;
        var hostname = vm.TryGetProperty("hostname", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString()! : string.Empty;
        // The state is matched case-insensitively, so "Booting" maps to Starting; any other value,
        // or no state at all, gives Unknown, which the bootstrap treats as not running.
        var state = vm.TryGetProperty("state", out var stateValue) && stateValue.ValueKind == JsonValueKind.String
            ? stateValue.GetString()!.ToLowerInvariant() switch
            {
                "running" => HostingerVmState.Running,
                "stopped" => HostingerVmState.Stopped,
                "starting" or "booting" => HostingerVmState.Starting,
                "stopping" => HostingerVmState.Stopping,
                _ => HostingerVmState.Unknown,
            }
            : HostingerVmState.Unknown;
        string? ipv4 = null;
        if (vm.TryGetProperty("ipv4", out var addresses))
        {
            // The address may be a plain string or an array of strings or of objects with an
            // address field; the first non-blank entry wins, so [{"address":""},{"address":"A"}]
            // gives "A", and any other shape gives null.
            ipv4 = addresses.ValueKind switch
            {
                JsonValueKind.String => addresses.GetString(),
                JsonValueKind.Array => addresses.EnumerateArray()
                    .Select(a => a.ValueKind == JsonValueKind.Object && a.TryGetProperty("address", out var address) ? address.GetString() : a.ValueKind == JsonValueKind.String ? a.GetString() : null)
                    .FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)),
                _ => null,
            };
        }

        return new HostingerVirtualMachine(id, hostname, state, ipv4);
    }
}
