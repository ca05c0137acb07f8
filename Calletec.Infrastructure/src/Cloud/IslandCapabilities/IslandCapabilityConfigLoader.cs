/*
 * Reads the two island capability JSON files into catalog and enablement objects. Each file is
 * read whole into text and parsed with comments skipped and trailing commas refused. The root
 * element is then handed to IslandCapabilityConfigParser, and file and JSON errors are not caught
 * here.
 */
using System.IO;
using System.Text.Json;
using Calletec.Core.Cloud.IslandCapabilities;

namespace Calletec.Infrastructure.Cloud.IslandCapabilities;

public static class IslandCapabilityConfigLoader
{
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = false,
    };

    public static IslandCapabilityCatalog LoadCatalogFromFile(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path), DocumentOptions);
        return IslandCapabilityConfigParser.ParseCatalog(doc.RootElement);
    }

    public static IslandServiceEnablement LoadEnablementFromFile(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path), DocumentOptions);
        return IslandCapabilityConfigParser.ParseEnablement(doc.RootElement);
    }

    /// <summary>
    /// Both fixed file names must exist in the folder. The catalog is loaded first, so a failure
    /// there stops before the enablement file is read.
    /// </summary>
    public static (IslandCapabilityCatalog Catalog, IslandServiceEnablement Enablement) LoadDefaultBundleFromDirectory(
        string configDirectory)
    {
        var catalogPath = Path.Combine(configDirectory, "IslandCapabilityCatalog.json");
        var enablementPath = Path.Combine(configDirectory, "IslandServiceEnablement.json");
        return (LoadCatalogFromFile(catalogPath), LoadEnablementFromFile(enablementPath));
    }
}
