/*
 * Reads where this machine draws its power from: on Windows the system power status, on Linux the
 * power supplies under /sys/class/power_supply (a mains supply online reads Mains, a discharging
 * battery Battery). Anything it cannot read answers Unknown.
 */
using System.Runtime.InteropServices;

namespace Calletec.Infrastructure.Hardware;

/// <summary>
/// The reader holds no state, so the single shared Instance can serve every caller.
/// </summary>
public sealed class SystemPowerSourceReader : IPowerSourceReader
{
    private const string SuppliesRoot = "/sys/class/power_supply";

    public static SystemPowerSourceReader Instance { get; } = new();

    /// <summary>
    /// Only I/O, permission, missing-DLL and missing-entry-point exceptions are swallowed into
    /// Unknown; any other exception reaches the caller.
    /// </summary>
    public PowerSource Read()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // An ACLineStatus of 0 reads as Battery and 1 as Mains. Any other byte, or a
                // failed call, reads as Unknown.
                return GetSystemPowerStatus(out var status)
                    ? status.ACLineStatus switch
                    {
                        0 => PowerSource.Battery,
                        1 => PowerSource.Mains,
                        _ => PowerSource.Unknown,
                    }
                    : PowerSource.Unknown;
            }
            // A platform that is neither Windows nor Linux, or a Linux machine without the
            // supplies directory, falls through to Unknown.
            if (OperatingSystem.IsLinux() && Directory.Exists(SuppliesRoot))
            {
                return ReadLinux();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DllNotFoundException or EntryPointNotFoundException)
        {
        }
        return PowerSource.Unknown;
    }

    private static PowerSource ReadLinux()
    {
        var sawBattery = false;
        // The first online mains supply returns Mains at once, even if a discharging battery was
        // already seen. Battery is returned only when no online mains supply was found in the
        // whole directory. A charging or full battery on its own leaves the result Unknown.
        foreach (var supply in Directory.EnumerateDirectories(SuppliesRoot))
        {
            var type = ReadLine(Path.Combine(supply, "type"));
            if (string.Equals(type, "Mains", StringComparison.OrdinalIgnoreCase)
                && ReadLine(Path.Combine(supply, "online")) == "1")
            {
                return PowerSource.Mains;
            }
            if (string.Equals(type, "Battery", StringComparison.OrdinalIgnoreCase)
                && string.Equals(ReadLine(Path.Combine(supply, "status")), "Discharging", StringComparison.OrdinalIgnoreCase))
            {
                sawBattery = true;
            }
        }
        return sawBattery ? PowerSource.Battery : PowerSource.Unknown;
    }

    /// <summary>
    /// A missing file gives null, which matches none of the expected values. Trim drops the
    /// trailing newline at the end of the file.
    /// </summary>
    private static string? ReadLine(string path) => File.Exists(path) ? File.ReadAllText(path).Trim() : null;

    /// <summary>
    /// Sequential layout keeps the fields in declared order so they marshal onto the native
    /// structure the call fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    /// <summary>
    /// The search is limited to System32 so kernel32 is not loaded from the application directory.
    /// The earlier IsWindows check keeps this from being called on Linux.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}
