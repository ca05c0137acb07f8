/*
 * Reads a shipped training set from a step's parameters as a store key, a digest and a byte
 * length, and writes one back into a copy. It can also remove the local project and work-directory
 * paths, or report whether either is set. TryRead checks and normalises the three values before it
 * builds a ShippedTrainingSet, and With writes them back in the same text form. Prefix then takes
 * the object's folder from the key by cutting off the digest. PackedTrainingSet gives the count of
 * photographs packed into one object and the byte offset where each ends.
 */
namespace Calletec.Infrastructure.Transfer;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Calletec.Core.Plans;

/// <summary>
/// The parameter names under which a shipped training set, and the local paths it replaces,
/// are carried in the parameters a step runs with.
/// </summary>
public static class TrainingSetParameters
{
    public const string Project = "project";
    public const string WorkDir = "workDir";
    public const string StoreKey = "photographsPointer";
    public const string Sha256 = "photographsSha256";
    public const string Length = "photographsLength";

    /// <summary>
    /// The two names that WithoutLocalPaths drops and NamesALocalPath checks, compared ordinally.
    /// </summary>
    public static IReadOnlyList<string> LocalPaths { get; } = [Project, WorkDir];

    /// <summary>Whether the parameters carry a readable shipped set.</summary>
    public static bool IsShipped(IReadOnlyDictionary<string, string> parameters)
        => TryRead(parameters, out _);

    /// <summary>The set the parameters carry, or <c>false</c> when they carry none. A key whose value is not a usable object description is treated as absent.</summary>
    public static bool TryRead(IReadOnlyDictionary<string, string> parameters, out ShippedTrainingSet? shipped)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        shipped = null;
        // All three values must be present and non-blank. The length must parse as an
        // invariant-culture integer (surrounding whitespace and a sign are allowed), and a parsed
        // negative such as "-1" is then rejected.
        if (!parameters.TryGetValue(StoreKey, out var key) || string.IsNullOrWhiteSpace(key)
            || !parameters.TryGetValue(Sha256, out var hash) || string.IsNullOrWhiteSpace(hash)
            || !parameters.TryGetValue(Length, out var length) || !long.TryParse(length, NumberStyles.Integer, CultureInfo.InvariantCulture, out var size)
            || size < 0)
        {
            return false;
        }
        try
        {
            // The hash is lowercased, so Prefix's ordinal match needs the key to end in the
            // lowercase digest.
            shipped = new(key.Trim(), hash.Trim().ToLowerInvariant(), size);
            return true;
        }
        catch (ArgumentException)
        {
            // An ArgumentException thrown while building the record, including while it builds its
            // Asset, becomes false instead of escaping.
            return false;
        }
    }

    /// <summary>A copy of the parameters that names the set by its key, digest and length.</summary>
    public static IReadOnlyDictionary<string, string> With(IReadOnlyDictionary<string, string> parameters, ShippedTrainingSet shipped)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(shipped);
        // Ordinal copy in which the three entries overwrite any existing values; local paths stay
        // unless the caller also uses WithoutLocalPaths.
        return new Dictionary<string, string>(parameters, StringComparer.Ordinal)
        {
            [StoreKey] = shipped.StoreKey,
            [Sha256] = shipped.Sha256,
            [Length] = shipped.Length.ToString(CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// The parameters with the names of the two local paths removed.
    /// </summary>
    public static IReadOnlyDictionary<string, string> WithoutLocalPaths(IReadOnlyDictionary<string, string> parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // Ordinal matching means a name such as "Project" differs from "project" and is kept.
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

    /// <summary>Whether the parameters carry a non-blank value under either local path name.</summary>
    public static bool NamesALocalPath(IReadOnlyDictionary<string, string> parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        foreach (var name in LocalPaths)
        {
            // A name present with a blank value does not count.
            if (parameters.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return true;
            }
        }
        return false;
    }
}

/// <summary>
/// A training set shipped as one stored object, named by its key, its digest and its length.
/// </summary>
public sealed record ShippedTrainingSet(
    string StoreKey,
    string Sha256,
    long Length)
{
    /// <summary>The stored object the key names.</summary>
    public AssetReference Asset { get; } = new(Sha256, Length, StoreKey);

    /// <summary>
    /// The key minus its final digest segment and surrounding slashes; throws when the key
    /// does not end in the digest or its folder is empty or leaves its parent.
    /// </summary>
    public string Prefix
    {
        get
        {
            // Example: key "sets/a/d1" with digest "d1" ends in "/d1", so the prefix is "sets/a".
            // A key of just "/d1" has no folder and throws.
            var separator = "/" + Sha256;
            if (!StoreKey.EndsWith(separator, StringComparison.Ordinal) || StoreKey.Length == separator.Length)
            {
                throw new InvalidOperationException("The photographs pointer does not end in the photographs digest, so the object it names cannot be the object the job describes.");
            }
            var prefix = StoreKey[..^separator.Length].Trim('/');
            // "x//y/d1" gives an empty segment, and "../d1" gives "..", so both throw, as does any
            // backslash.
            if (prefix.Length == 0 || prefix.Contains('\\') || prefix.Split('/').Any(static segment => segment.Length == 0 || segment is "." or ".."))
            {
                throw new InvalidOperationException("The photographs pointer leaves its folder, so the object it names cannot be read.");
            }
            return prefix;
        }
    }
};

/// <summary>
/// Photographs packed into one stored object, with their count and the byte position each one ends at.
/// </summary>
public sealed record PackedTrainingSet(
    AssetReference Asset,
    int PhotographCount,
    IReadOnlyList<long> PhotographEnds);
