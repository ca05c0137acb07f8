/*
 * Holds axis id constants and a fixed five-axis spread order. Its register.intent and shot.size
 * ids match those that CraftScheduleDefaults special-cases.
 */
using System.Collections.Generic;

namespace Calletec.Core.Rendering.Sittings;

public static class CraftSchedulePrefixAxes
{
    public const string LightAxisId = "light.quality";

    public const string SettingAxisId = "setting.season";

    public const string LensAxisId = "lens.focal";

    public static IReadOnlyList<string> FiveSpreadAxes { get; } =
    [
        "register.intent",
        LightAxisId,
        LensAxisId,
        "shot.size",
        SettingAxisId
    ];
}
