/*
 * Reads the machine at one moment: the cards through the device tool, the free and total space of
 * the drive that holds the work path, and the physical memory. A card query that did not answer
 * leaves the card list empty and says so in NvidiaSmiAvailable and CardQuery. On Windows it also
 * reads whether the Visual C++ runtime the wheels need is installed.
 */
namespace Calletec.Infrastructure.Hardware;

public sealed class HardwareProbe : IHardwareProbe
{
    private const double BytesPerGb = 1024d * 1024d * 1024d;

    /// <summary>The oldest Visual C++ runtime (2015-2022 line) the training and rendering wheels start on.</summary>
    public static readonly Version CppRuntimeMinimum = new(14, 40);

    private readonly INvidiaSmiShim _nvidiaSmi;
    private readonly IMemoryStatusSource _memory;

    public HardwareProbe(INvidiaSmiShim nvidiaSmi)
        : this(nvidiaSmi, SystemTelemetrySampler.DefaultMemoryStatus())
    {
    }

    internal HardwareProbe(INvidiaSmiShim nvidiaSmi, IMemoryStatusSource memory)
    {
        ArgumentNullException.ThrowIfNull(nvidiaSmi);
        ArgumentNullException.ThrowIfNull(memory);
        _nvidiaSmi = nvidiaSmi;
        _memory = memory;
    }

    public async Task<HardwareSnapshot> ProbeAsync(string workPath, CancellationToken cancellationToken = default)
    {
        var gpus = await ProbeGpusAsync(cancellationToken).ConfigureAwait(false);
        var (free, total) = DriveOf(workPath);
        return gpus with
        {
            DiskPath = workPath ?? string.Empty,
            DiskFreeGb = free,
            DiskTotalGb = total,
            Drives = Drives(workPath),
        };
    }

    public async Task<HardwareSnapshot> ProbeGpusAsync(CancellationToken cancellationToken = default)
    {
        var result = await _nvidiaSmi.QueryAsync(cancellationToken).ConfigureAwait(false);
        var gpus = result.Succeeded ? NvidiaSmiParser.Parse(result.StandardOutput) : [];
        return new HardwareSnapshot
        {
            Gpus = gpus,
            NvidiaSmiAvailable = result.Succeeded,
            CardQuery = NvidiaSmiQueryReading.Of(result),
            DiskPath = string.Empty,
            DiskFreeGb = 0,
            DiskTotalGb = 0,
            TotalRamMb = TotalRamMb(),
            CppRuntimeMissing = OperatingSystem.IsWindows() && !CppRuntimePresent(),
        };
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool CppRuntimePresent()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");
        return key?.GetValue("Installed") is int installed && installed == 1
            && key.GetValue("Major") is int major && key.GetValue("Minor") is int minor
            && new Version(major, minor) >= CppRuntimeMinimum;
    }

    private int TotalRamMb()
        => _memory.TryGetStatus(out var total, out _) ? (int)(total / (1024UL * 1024UL)) : 0;

    private static (double FreeGb, double TotalGb) DriveOf(string? workPath)
    {
        if (string.IsNullOrWhiteSpace(workPath))
            return (0, 0);
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(workPath))!);
            var best = Models.DriveInfoFreeSpaceProbe.Drive(workPath) ?? drive;
            return (best.AvailableFreeSpace / BytesPerGb, best.TotalSize / BytesPerGb);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return (0, 0);
        }
    }

    private static IReadOnlyList<DriveSpaceInfo> Drives(string? workPath)
    {
        var (free, total) = DriveOf(workPath);
        return string.IsNullOrWhiteSpace(workPath)
            ? []
            : [new DriveSpaceInfo(Path.GetPathRoot(Path.GetFullPath(workPath)) ?? workPath, free, total, IsAppDrive: true)];
    }
}
