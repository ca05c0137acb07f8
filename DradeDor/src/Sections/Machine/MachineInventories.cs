/*
 * What the Machine screen asks of this computer: its graphics cards (IMachineCardInventory, read
 * through nvidia-smi), its processor and memory (IHostMachineInventory), and the free space on the
 * drive that holds the work (IWorkDriveInventory). The host and drive readers here read the
 * operating system directly; a value that cannot be read is left out rather than guessed.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Models;
using DradeDor.Onboarding.Acquisition;

namespace DradeDor.Sections.Machine;

/// <summary>This computer's graphics cards.</summary>
public interface IMachineCardInventory
{
    /// <summary>Reads the cards; an empty list when none answered.</summary>
    ValueTask<IReadOnlyList<GpuInfo>> ReadAsync(CancellationToken cancellationToken = default);
}

/// <summary>This computer's processor and memory.</summary>
public interface IHostMachineInventory
{
    /// <summary>Reads the host's facts.</summary>
    ValueTask<HostMachineFacts> ReadAsync(CancellationToken cancellationToken = default);
}

/// <summary>The drive that holds the work.</summary>
public interface IWorkDriveInventory
{
    /// <summary>Reads the drive's free space now.</summary>
    WorkDriveReading Read();
}

/// <summary>One reading of the work drive: the folder read and its free bytes, null when unknown.</summary>
public sealed record WorkDriveReading(string Path, long? FreeBytes);

/// <summary>Reads the processor's name and threads and the installed memory from the operating system.</summary>
public sealed class HostMachineInventory : IHostMachineInventory
{
    public ValueTask<HostMachineFacts> ReadAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var totalMb = (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        var processor = RuntimeInformation.ProcessArchitecture.ToString();
        if (OperatingSystem.IsLinux())
        {
            processor = LinuxValue("/proc/cpuinfo", "model name") ?? processor;
            if (LinuxValue("/proc/meminfo", "MemTotal") is { } mem
                && long.TryParse(mem.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var kb))
                totalMb = (int)(kb / 1024);
        }
        return ValueTask.FromResult(new HostMachineFacts(processor, Environment.ProcessorCount, totalMb, null));
    }

    /// <summary>The value of the first "key : value" line whose key matches, or null.</summary>
    private static string? LinuxValue(string file, string key)
    {
        try
        {
            foreach (var line in File.ReadLines(file))
            {
                var colon = line.IndexOf(':');
                if (colon > 0 && string.Equals(line[..colon].Trim(), key, StringComparison.Ordinal))
                    return line[(colon + 1)..].Trim();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return null;
    }
}

/// <summary>Reads the free space where the models are kept: the chosen data root, else the app's own folder.</summary>
public sealed class WorkDriveInventory(IDataRootStore dataRoot, IAppDataPaths paths, IFreeSpaceProbe freeSpace) : IWorkDriveInventory
{
    public WorkDriveReading Read()
    {
        var path = dataRoot.Current?.ModelsRoot ?? paths.Root;
        return new WorkDriveReading(path, freeSpace.GetAvailableFreeBytes(path));
    }
}
