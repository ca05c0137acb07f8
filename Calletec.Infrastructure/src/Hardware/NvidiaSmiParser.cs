/*
 * Reads nvidia-smi's CSV answers (--format=csv,noheader,nounits). The card query lists, per card:
 * index, name, memory.total, memory.used, memory.free, compute_cap, display_active,
 * driver_version, pci.bus_id. The utilization query lists, per card: index, utilization.gpu,
 * memory.used, memory.total, temperature.gpu, power.draw, power.limit,
 * clocks_throttle_reasons.hw_thermal_slowdown, clocks_throttle_reasons.sw_power_cap. A field
 * nvidia-smi cannot read ("[N/A]", "[Not Supported]") is unmeasured; a row that does not parse is
 * skipped.
 */
using System.Globalization;

namespace Calletec.Infrastructure.Hardware;

public static class NvidiaSmiParser
{
    public const string CardQuery = "index,name,memory.total,memory.used,memory.free,compute_cap,display_active,driver_version,pci.bus_id";

    public const string UtilizationQuery = "index,utilization.gpu,memory.used,memory.total,temperature.gpu,power.draw,power.limit,clocks_throttle_reasons.hw_thermal_slowdown,clocks_throttle_reasons.sw_power_cap";

    public static IReadOnlyList<GpuInfo> Parse(string standardOutput)
    {
        var cards = new List<GpuInfo>();
        foreach (var fields in Rows(standardOutput))
        {
            if (fields.Length < 5 || Int(fields[0]) is not { } index || Int(fields[2]) is not { } total)
            {
                continue;
            }

            cards.Add(new GpuInfo(
                fields[1],
                total,
                Int(fields[3]) ?? 0,
                Int(fields[4]) ?? 0,
                index,
                fields.Length > 5 ? Double(fields[5]) ?? 0 : 0,
                fields.Length > 6 && string.Equals(fields[6], "Enabled", StringComparison.OrdinalIgnoreCase),
                fields.Length > 7 ? fields[7] : string.Empty,
                fields.Length > 8 ? fields[8] : null));
        }

        return cards;
    }

    public static IReadOnlyList<GpuUtilizationReading> ParseUtilizationRows(string standardOutput)
        => Rows(standardOutput).Where(fields => fields.Length >= 4 && Int(fields[0]) is not null).Select(Reading).ToArray();

    /// <summary>The row of card <paramref name="gpuIndex"/>, or the first card's when none is named.</summary>
    public static GpuUtilizationReading ParseUtilization(string standardOutput, int? gpuIndex)
    {
        foreach (var fields in Rows(standardOutput))
        {
            if (fields.Length >= 4 && Int(fields[0]) is { } index && (gpuIndex is null || index == gpuIndex))
            {
                return Reading(fields);
            }
        }

        return GpuUtilizationReading.Empty;
    }

    private static GpuUtilizationReading Reading(string[] fields) => new(
        Double(fields[1]),
        Int(fields[2]),
        Int(fields[3]),
        fields.Length > 4 ? Double(fields[4]) : null,
        fields.Length > 5 ? Double(fields[5]) : null,
        fields.Length > 6 ? Double(fields[6]) : null,
        fields.Length > 7 ? Active(fields[7]) : null,
        fields.Length > 8 ? Active(fields[8]) : null);

    private static IEnumerable<string[]> Rows(string standardOutput)
        => (standardOutput ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split(',', StringSplitOptions.TrimEntries));

    private static int? Int(string field)
        => double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? (int)Math.Round(value) : null;

    private static double? Double(string field)
        => double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    private static bool? Active(string field) => field switch
    {
        "Active" => true,
        "Not Active" => false,
        _ => null,
    };
}
