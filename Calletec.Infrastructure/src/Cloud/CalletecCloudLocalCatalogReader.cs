/*
 * Reads Calletec Cloud's tier and island catalogues from their JSON: the answer the control plane
 * gives, or a catalogue file kept under the install's settings folder. Tiers become CalletecCloudTier
 * values; an island becomes its capability rows, each to be run here or in the cloud.
 *   tiers:   { "tiers": [ { "tierId": "basic", "displayName": "Basic", "pricePerJobUsd": 1.5 } ] }
 *   islands: { "islands": { "portrait": { "localPathAvailable": true, "allowsParallel": false,
 *              "maxWidth": 1, "options": [ { "rowId": "r1", "qualityLabel": "...", "speedLabel": "...",
 *              "place": "cloud", "tierId": "basic", "pricePerJobUsd": 1.5, "minVramMb": 12000 } ] } } }
 */
using System.Text.Json;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Cloud;

public static class CalletecCloudLocalCatalogReader
{
    /// <summary>The tier catalogue file's name under the settings folder.</summary>
    public const string TierFileName = "calletec-cloud-tiers.json";

    /// <summary>The island catalogue file's name under the settings folder.</summary>
    public const string IslandFileName = "calletec-cloud-islands.json";

    public static IReadOnlyList<CalletecCloudTier> ReadTiers(string json)
    {
        var catalog = JsonSerializer.Deserialize(json, CalletecCloudJsonContext.Default.TierCatalog)
            ?? throw new JsonException("The tier catalogue is empty.");
        return [.. (catalog.Tiers ?? []).Where(tier => !string.IsNullOrWhiteSpace(tier.TierId))
            .Select(tier => new CalletecCloudTier(tier.TierId!, tier.DisplayName ?? tier.TierId!, tier.PricePerJobUsd))];
    }

    /// <summary>One island's capabilities from a catalogue holding many; null when the island is not in it.</summary>
    public static CalletecCloudIslandCapabilities? ReadIsland(string json, string islandId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(islandId);
        var root = JsonSerializer.Deserialize(json, CalletecCloudJsonContext.Default.IslandCatalogRoot);
        return root?.Islands is { } islands && islands.TryGetValue(islandId, out var entry) ? ToCapabilities(islandId, entry) : null;
    }

    /// <summary>An island's capabilities from the control plane's single-island answer.</summary>
    public static CalletecCloudIslandCapabilities ReadSingleIsland(string json)
    {
        var island = JsonSerializer.Deserialize(json, CalletecCloudJsonContext.Default.IslandCatalog)
            ?? throw new JsonException("The island catalogue is empty.");
        return ToCapabilities(island.IslandId ?? string.Empty, island.Island ?? new IslandEntryDto());
    }

    /// <summary>The tiers in the settings folder's catalogue file; null when there is none or it cannot be read.</summary>
    public static IReadOnlyList<CalletecCloudTier>? TryReadTierFile(string settingsDirectory)
    {
        try
        {
            var path = Path.Combine(settingsDirectory, TierFileName);
            return File.Exists(path) ? ReadTiers(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static CalletecCloudIslandCapabilities ToCapabilities(string islandId, IslandEntryDto entry) =>
        new(
            islandId,
            entry.LocalPathAvailable,
            entry.AllowsParallel,
            Math.Max(1, entry.MaxWidth),
            [.. (entry.Options ?? []).Select(option => new CalletecCloudQualitySpeedRow(
                option.RowId ?? string.Empty,
                option.QualityLabel ?? string.Empty,
                option.SpeedLabel ?? string.Empty,
                string.Equals(option.Place, "local", StringComparison.OrdinalIgnoreCase)
                    ? CalletecCloudExecutionPlace.Local
                    : CalletecCloudExecutionPlace.Cloud,
                option.TierId ?? CalletecCloudTierIds.Basic,
                option.PricePerJobUsd,
                option.MinVramMb))]);

    internal sealed class TierCatalogDto
    {
        public List<TierDto>? Tiers { get; init; }
    }

    internal sealed class TierDto
    {
        public string? TierId { get; init; }

        public string? DisplayName { get; init; }

        public decimal PricePerJobUsd { get; init; }
    }

    internal sealed class IslandCatalogRootDto
    {
        public Dictionary<string, IslandEntryDto>? Islands { get; init; }
    }

    internal sealed class IslandCatalogDto
    {
        public string? IslandId { get; init; }

        public IslandEntryDto? Island { get; init; }
    }

    internal sealed class IslandEntryDto
    {
        public bool LocalPathAvailable { get; init; }

        public bool AllowsParallel { get; init; }

        public int MaxWidth { get; init; }

        public List<IslandOptionDto>? Options { get; init; }
    }

    internal sealed class IslandOptionDto
    {
        public string? RowId { get; init; }

        public string? QualityLabel { get; init; }

        public string? SpeedLabel { get; init; }

        public string? Place { get; init; }

        public string? TierId { get; init; }

        public decimal? PricePerJobUsd { get; init; }

        public int? MinVramMb { get; init; }
    }
}
