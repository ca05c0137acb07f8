/*
 * Records which developer environment overrides are set, as a 64-bit mask over a fixed catalogue
 * of names. The catalogue is the composition's honoured names followed by six more, and a name's
 * position in the catalogue is its bit. CurrentlySet reads the environment into a mask, Only
 * builds a mask for a single name, and Line turns a mask back into one log line. A mask therefore
 * only means something against the same catalogue order.
 */
using System;
using System.Collections.Generic;
using DradeDor.Composition;

namespace DradeDor.Diagnostics;

/// <summary>
/// Which developer overrides are set in this process, as one value rather than as a dozen loose
/// names. A launch record carrying this set cannot omit the honoured variables.
/// </summary>
public readonly struct HonouredOverrideSet
{
    public const string NoneLine = "Honoured overrides: none.";

    public const string LinePrefix = "Honoured overrides: ";

    /// <summary>
    /// When bit i is set, Names[i] is honoured, and the default value, which has no bits set, is
    /// None.
    /// </summary>
    private readonly ulong _bits;

    private HonouredOverrideSet(ulong bits) => _bits = bits;

    /// <summary>No override is honoured; the record then says so, plainly.</summary>
    public static HonouredOverrideSet None => default;

    /// <summary>The names of the overrides this process honours, in bit order.</summary>
    internal static IReadOnlyList<string> Names { get; } = CatalogueNames();

    private static IReadOnlyList<string> CatalogueNames()
    {
        IReadOnlyList<string> read = AppWorkerComposition.HonouredEnvironmentNames;
        int index = 0;
        // The array is sized for the composition's names plus the six added below, and index
        // carries on from where the copy stopped, so the first added name lands at read.Count.
        string[] names = new string[read.Count + 6];
        foreach (string name in read) names[index++] = name;
        names[index++] = "CALLETEC_DATA_ROOT";
        names[index++] = "CALLETEC_CUDA_DEVICE";
        names[index++] = "CALLETEC_RENDER_BLOCKS_TO_SWAP";
        names[index++] = "CALLETEC_UV";
        names[index++] = "CALLETEC_DEV_PYTHON";
        names[index++] = "CALLETEC_SENTRY_DSN";
        // A ulong has 64 bits, so a 65th name would have no bit to use; this check throws while
        // Names is being initialised instead.
        if (names.Length > 64)
            throw new InvalidOperationException(
                "The honoured-override catalogue no longer fits in one set ("
                + names.Length + " names).");
        return Array.AsReadOnly(names);
    }

    /// <summary>Reads the environment now.</summary>
    internal static HonouredOverrideSet CurrentlySet()
    {
        ulong bits = 0;
        for (int index = 0; index < Names.Count; index++)
        {
            string? value = Environment.GetEnvironmentVariable(Names[index]);
            // An empty value counts as unset, and only a non-empty value sets the bit: if Names[2]
            // is set, bits gains 1UL << 2, which is 4.
            if (value is { Length: > 0 }) bits |= 1UL << index;
        }
        return new HonouredOverrideSet(bits);
    }

    /// <summary>A record that names exactly this one override, and nothing the developer did not touch.</summary>
    internal static HonouredOverrideSet Only(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        for (int index = 0; index < Names.Count; index++)
            if (string.Equals(Names[index], name, StringComparison.Ordinal))
                return new HonouredOverrideSet(1UL << index);
        throw new ArgumentOutOfRangeException(nameof(name), name,
            "Not an override this process honours.");
    }

    internal IReadOnlyList<string> HonouredNames()
    {
        var names = new List<string>();
        for (int index = 0; index < Names.Count; index++)
            if ((_bits & (1UL << index)) != 0) names.Add(Names[index]);
        return names;
    }

    /// <summary>Always one line. "None" is said, not left for a reader to infer from its absence.</summary>
    internal string Line()
    {
        IReadOnlyList<string> honoured = HonouredNames();
        // With only CALLETEC_UV set, the line reads "Honoured overrides: CALLETEC_UV."; with no
        // bits set, it is NoneLine.
        return honoured.Count == 0
            ? NoneLine
            : LinePrefix + string.Join(", ", honoured) + ".";
    }
}
