/*
 * The developer overrides this process honoured, as Settings lists them: the names, and the one
 * line the startup record carries.
 */
using DradeDor.Diagnostics;

namespace DradeDor.Sections.Settings;

/// <summary>The honoured environment overrides shown on the Settings page.</summary>
public sealed class DiagnosticsOverrideList
{
    private DiagnosticsOverrideList(IReadOnlyList<string> names, string line)
    {
        Names = names;
        Line = line;
    }

    /// <summary>The overrides set, in catalogue order.</summary>
    public IReadOnlyList<string> Names { get; }

    /// <summary>Whether any override is set.</summary>
    public bool HasAny => Names.Count > 0;

    /// <summary>The record's line, "Honoured overrides: none." when there are none.</summary>
    public string Line { get; }

    /// <summary>The overrides this process's environment sets now.</summary>
    public static DiagnosticsOverrideList FromProcess() => From(HonouredOverrideSet.CurrentlySet());

    /// <summary>The overrides a measured set names.</summary>
    public static DiagnosticsOverrideList From(HonouredOverrideSet set) => new(set.HonouredNames(), set.Line());
}
