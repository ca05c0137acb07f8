/*
 * What each island can do and what running a capability here needs: one entry per island, each
 * capability with the local GPU memory (MB) it takes to run on this computer. The service's own
 * switchboard, IslandServiceEnablement, says which of them the cloud runs at present. Both are
 * read from JSON by IslandCapabilityConfigParser:
 *   catalog:    { "islands": [ { "id": "portrait", "capabilities": [ { "id": "render", "localVramMb": 12000 } ] } ] }
 *   enablement: { "islands": [ { "id": "portrait", "capabilities": [ "render" ] } ] }
 */
using System.Text.Json;

namespace Calletec.Infrastructure.Cloud.IslandCapabilities;

/// <summary>One capability of an island and the local GPU memory it needs; null when it never runs here.</summary>
public sealed record IslandCapability(string Id, int? LocalVramMb);

/// <summary>Every island's capabilities, in catalogue order.</summary>
public sealed class IslandCapabilityCatalog
{
    public IslandCapabilityCatalog(IReadOnlyDictionary<string, IReadOnlyList<IslandCapability>> islands)
    {
        ArgumentNullException.ThrowIfNull(islands);
        Islands = islands;
    }

    public IReadOnlyDictionary<string, IReadOnlyList<IslandCapability>> Islands { get; }

    public IReadOnlyList<IslandCapability>? CapabilitiesOf(string islandId) =>
        Islands.TryGetValue(islandId, out var capabilities) ? capabilities : null;
}

/// <summary>Which capabilities of each island the cloud service runs at present.</summary>
public sealed class IslandServiceEnablement
{
    public IslandServiceEnablement(IReadOnlyDictionary<string, IReadOnlySet<string>> enabled)
    {
        ArgumentNullException.ThrowIfNull(enabled);
        Enabled = enabled;
    }

    public IReadOnlyDictionary<string, IReadOnlySet<string>> Enabled { get; }

    public bool IsEnabled(string islandId, string capabilityId) =>
        Enabled.TryGetValue(islandId, out var capabilities) && capabilities.Contains(capabilityId);
}

/// <summary>Reads the catalogue and the enablement from their JSON roots; a malformed root throws InvalidOperationException.</summary>
public static class IslandCapabilityConfigParser
{
    public static IslandCapabilityCatalog ParseCatalog(JsonElement root)
    {
        var islands = new Dictionary<string, IReadOnlyList<IslandCapability>>(StringComparer.Ordinal);
        foreach (var island in Islands(root))
        {
            var capabilities = new List<IslandCapability>();
            foreach (var capability in Array(island, "capabilities"))
            {
                int? vram = capability.TryGetProperty("localVramMb", out var need) && need.ValueKind == JsonValueKind.Number
                    ? need.GetInt32()
                    : null;
                capabilities.Add(new IslandCapability(Id(capability), vram));
            }

            islands[Id(island)] = capabilities;
        }

        return new IslandCapabilityCatalog(islands);
    }

    public static IslandServiceEnablement ParseEnablement(JsonElement root)
    {
        var enabled = new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);
        foreach (var island in Islands(root))
        {
            var capabilities = new HashSet<string>(StringComparer.Ordinal);
            foreach (var capability in Array(island, "capabilities"))
            {
                capabilities.Add(capability.ValueKind == JsonValueKind.String
                    ? capability.GetString()!
                    : throw new InvalidOperationException("An enabled capability is named by a string."));
            }

            enabled[Id(island)] = capabilities;
        }

        return new IslandServiceEnablement(enabled);
    }

    private static JsonElement.ArrayEnumerator Islands(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object ? Array(root, "islands") : throw new InvalidOperationException("The island file holds no object.");

    private static JsonElement.ArrayEnumerator Array(JsonElement owner, string name) =>
        owner.ValueKind == JsonValueKind.Object && owner.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray()
            : throw new InvalidOperationException($"The island file has no '{name}' list.");

    private static string Id(JsonElement entry) =>
        entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("id", out var id) && id.GetString() is { Length: > 0 } text
            ? text
            : throw new InvalidOperationException("An island entry has no id.");
}

/// <summary>
/// The desktop offer for an island: a capability runs here when this computer's GPU has the
/// memory it needs, else in the cloud when the person opted in and the service runs it; one that
/// can run neither way is left out.
/// </summary>
public static class IslandCapabilityOfferResolver
{
    public static Calletec.Core.Cloud.IslandCapabilities.IslandCapabilityDesktopOffer? ResolveDesktopOffer(
        IslandCapabilityCatalog catalog,
        IslandServiceEnablement enablement,
        string islandId,
        int localVramMb,
        bool cloudOptIn)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(enablement);
        ArgumentException.ThrowIfNullOrWhiteSpace(islandId);
        if (catalog.CapabilitiesOf(islandId) is not { } capabilities)
            return null;

        var rows = new List<Calletec.Core.Cloud.IslandCapabilities.IslandCapabilityDesktopRow>();
        foreach (var capability in capabilities)
        {
            if (capability.LocalVramMb is { } need && localVramMb >= need)
                rows.Add(new(capability.Id, Calletec.Core.Cloud.IslandCapabilities.IslandCapabilityAvailability.Local));
            else if (cloudOptIn && enablement.IsEnabled(islandId, capability.Id))
                rows.Add(new(capability.Id, Calletec.Core.Cloud.IslandCapabilities.IslandCapabilityAvailability.Cloud));
        }

        return new(islandId, rows);
    }
}
