/*
 * The render counterpart of TrainingSetParameters: reads a shipped likeness from a render's
 * parameters as a store key, a digest, a byte length and the likeness file's name, and writes one
 * back into a copy. It also removes the render's local paths (the checkpoint, the merged
 * checkpoints and the output folders), or reports whether any is set, and whether the render asks
 * to merge further trained files.
 */
namespace Calletec.Infrastructure.Transfer;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Calletec.Core.Plans;

/// <summary>
/// The parameter names under which a shipped likeness, and the local paths it replaces, are
/// carried in the parameters a render runs with.
/// </summary>
public static class RenderShipmentParameters
{
    public const string Checkpoint = "checkpoint";
    public const string MergedCheckpoints = "mergedCheckpoints";
    public const string OutDir = "outDir";
    public const string OutDirs = "outDirs";
    public const string StoreKey = "likenessPointer";
    public const string Sha256 = "likenessSha256";
    public const string Length = "likenessLength";
    public const string FileName = "likenessFileName";

    /// <summary>The names that WithoutLocalPaths drops and NamesALocalPath checks, compared ordinally.</summary>
    public static IReadOnlyList<string> LocalPaths { get; } = [Checkpoint, MergedCheckpoints, OutDir, OutDirs];

    /// <summary>Whether the parameters carry a readable shipped likeness.</summary>
    public static bool IsShipped(IReadOnlyDictionary<string, string> parameters)
        => TryRead(parameters, out _);

    /// <summary>Whether the render names further trained files to merge beside the likeness.</summary>
    public static bool NamesMergedFiles(IReadOnlyDictionary<string, string> parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        return parameters.TryGetValue(MergedCheckpoints, out var merged) && !string.IsNullOrWhiteSpace(merged);
    }

    /// <summary>The likeness the parameters carry, or <c>false</c> when they carry none.</summary>
    public static bool TryRead(IReadOnlyDictionary<string, string> parameters, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ShippedLikeness? shipped)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        shipped = null;
        if (!parameters.TryGetValue(StoreKey, out var key) || string.IsNullOrWhiteSpace(key)
            || !parameters.TryGetValue(Sha256, out var hash) || string.IsNullOrWhiteSpace(hash)
            || !parameters.TryGetValue(Length, out var length) || !long.TryParse(length, NumberStyles.Integer, CultureInfo.InvariantCulture, out var size)
            || size < 0
            || !parameters.TryGetValue(FileName, out var fileName) || string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }
        try
        {
            shipped = new(key.Trim(), hash.Trim().ToLowerInvariant(), size, fileName.Trim());
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>A copy of the parameters that names the likeness by its key, digest, length and file name.</summary>
    public static IReadOnlyDictionary<string, string> With(IReadOnlyDictionary<string, string> parameters, ShippedLikeness shipped)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(shipped);
        return new Dictionary<string, string>(parameters, StringComparer.Ordinal)
        {
            [StoreKey] = shipped.StoreKey,
            [Sha256] = shipped.Sha256,
            [Length] = shipped.Length.ToString(CultureInfo.InvariantCulture),
            [FileName] = shipped.FileName
        };
    }

    /// <summary>The parameters with the render's local path names removed.</summary>
    public static IReadOnlyDictionary<string, string> WithoutLocalPaths(IReadOnlyDictionary<string, string> parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        var kept = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, value) in parameters)
        {
            if (!LocalPaths.Contains(name, StringComparer.Ordinal))
            {
                kept[name] = value;
            }
        }
        return kept;
    }

    /// <summary>Whether the parameters carry a non-blank value under any local path name.</summary>
    public static bool NamesALocalPath(IReadOnlyDictionary<string, string> parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        return LocalPaths.Any(name => parameters.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value));
    }
}

/// <summary>
/// A likeness shipped as one stored object, named by its key, its digest, its length and the
/// file name it is written under beside the render.
/// </summary>
public sealed record ShippedLikeness(
    string StoreKey,
    string Sha256,
    long Length,
    string FileName)
{
    /// <summary>The stored object the key names.</summary>
    public AssetReference Asset { get; } = new(Sha256, Length, StoreKey);
}
