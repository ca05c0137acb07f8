/*
 * Answers desktop offers for an island from a catalog and enablement pair. Built from objects, it
 * keeps that pair for its lifetime. Built from a settings folder, each call compares the two
 * files' last-write times with those of the last load, and reloads when either differs or no pair
 * is held. The pair is read and swapped under one lock. A missing file, unreadable file or bad
 * JSON yields no pair, so GetDesktopOffer answers null instead of throwing.
 */
using System;
using System.IO;
using System.Threading;
using Calletec.Core.Cloud.IslandCapabilities;

namespace Calletec.Infrastructure.Cloud.IslandCapabilities;

public sealed class IslandCapabilityOfferProvider : IIslandCapabilityOfferProvider
{
    public const string CatalogFileName = "calletec-cloud-island-catalog.json";
    public const string EnablementFileName = "calletec-cloud-island-enablement.json";

    private readonly string? _settingsDirectory;
    private readonly Lock _gate = new();
    private (IslandCapabilityCatalog Catalog, IslandServiceEnablement Enablement)? _snapshots;
    /// <summary>
    /// Last-write times in force at the last load, compared exactly, so any change of time, even
    /// backward, triggers a reload.
    /// </summary>
    private (DateTime Catalog, DateTime Enablement) _loadedStamps;

    public IslandCapabilityOfferProvider(IslandCapabilityCatalog catalog, IslandServiceEnablement enablement)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(enablement);
        _snapshots = (catalog, enablement);
    }

    private IslandCapabilityOfferProvider(string settingsDirectory)
    {
        _settingsDirectory = settingsDirectory;
    }

    public static IslandCapabilityOfferProvider? FromInstallSettings(string settingsDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsDirectory);
        return new IslandCapabilityOfferProvider(settingsDirectory);
    }

    public IslandCapabilityDesktopOffer? GetDesktopOffer(string islandId, int localVramMb, bool cloudOptIn)
    {
        var snapshot = Snapshots();
        // The positional pattern also fails on a null pair, which answers null before the resolver
        // is called.
        if (snapshot is not var (catalog, enablement))
        {
            return null;
        }

        return IslandCapabilityOfferResolver.ResolveDesktopOffer(
            catalog,
            enablement,
            islandId,
            localVramMb,
            cloudOptIn);
    }

    private (IslandCapabilityCatalog Catalog, IslandServiceEnablement Enablement)? Snapshots()
    {
        lock (_gate)
        {
            if (_settingsDirectory is null)
            {
                return _snapshots;
            }

            DateTime catalogStamp;
            DateTime enablementStamp;
            try
            {
                // For a missing file this returns a fixed placeholder time rather than throwing,
                // so absence shows up in TryLoad instead.
                catalogStamp = File.GetLastWriteTimeUtc(Path.Combine(_settingsDirectory, CatalogFileName));
                enablementStamp = File.GetLastWriteTimeUtc(Path.Combine(_settingsDirectory, EnablementFileName));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Dropping the pair here means a later call reloads even if the times come back
                // unchanged.
                _snapshots = null;
                return null;
            }

            // A null pair always retries the load, so missing or broken files are read again on
            // every call until they load.
            if (_snapshots is null || catalogStamp != _loadedStamps.Catalog || enablementStamp != _loadedStamps.Enablement)
            {
                _snapshots = TryLoad(_settingsDirectory);
                // The times are recorded even when the load gave null; they only matter once a
                // pair exists.
                _loadedStamps = (catalogStamp, enablementStamp);
            }

            return _snapshots;
        }
    }

    private static (IslandCapabilityCatalog Catalog, IslandServiceEnablement Enablement)? TryLoad(
        string settingsDirectory)
    {
        var catalogPath = Path.Combine(settingsDirectory, CatalogFileName);
        var enablementPath = Path.Combine(settingsDirectory, EnablementFileName);
        // Both files must be present; with either one missing, nothing is loaded.
        if (!File.Exists(catalogPath) || !File.Exists(enablementPath))
        {
            return null;
        }

        try
        {
            return (
                IslandCapabilityConfigLoader.LoadCatalogFromFile(catalogPath),
                IslandCapabilityConfigLoader.LoadEnablementFromFile(enablementPath));
        }
        catch (Exception ex) when (
            ex is System.Text.Json.JsonException or InvalidOperationException or IOException or
            UnauthorizedAccessException)
        {
            return null;
        }
    }
}
