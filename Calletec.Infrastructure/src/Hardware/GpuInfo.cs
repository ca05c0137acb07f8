/*
 * Immutable records that describe the machine's hardware: one GpuInfo per detected card, one
 * DriveSpaceInfo per local drive, a HardwareSnapshot that gathers cards, disk, RAM and driver
 * status at one moment, and HostMachineFacts for the processor and memory. HardwareSnapshot
 * derives its answers from Gpus. HasCudaGpu is true whenever the list is non-empty. PrimaryGpu is
 * the card with the largest TotalMb, so cards of 8192 and 24576 MB yield the 24576 MB one; on a
 * tie, MaxBy keeps the first card in list order.
 */
namespace Calletec.Infrastructure.Hardware;

/// <summary>
/// One detected GPU: its adapter name and the VRAM it reports — the Free figure is the truthful
/// available VRAM to compare against a model's footprint. <see cref="ComputeCapability"/> is the
/// driver's (major.minor) when it is queryable (0 when not); <see cref="DrivesADisplay"/> reports
/// whether the adapter renders to a monitor; <see cref="DriverVersion"/> and <see cref="PciBusId"/>
/// are empty/null when the driver does not report them.
/// </summary>
public sealed record GpuInfo(
    string Name,
    int TotalMb,
    int UsedMb,
    int FreeMb,
    int Index = 0,
    double ComputeCapability = 0,
    bool DrivesADisplay = false,
    string DriverVersion = "",
    string? PciBusId = null);

/// <summary>
/// Disk space on one local drive — the truthful capacity to compare against a model's footprint.
/// </summary>
public sealed record DriveSpaceInfo(
    string Name,
    double FreeGb,
    double TotalGb,
    bool IsAppDrive)
{
    /// <summary>
    /// Kept outside the positional parameters, so callers set it with an object initializer, and it
    /// stays true when they don't. As a record property, it still takes part in the synthesized
    /// value equality.
    /// </summary>
    public bool CanKeepWork { get; init; } = true;
}

/// <summary>
/// An immutable snapshot of what the local hardware can afford, taken at a point in time. This is
/// honest truth: it has no "good enough" thresholds and no concept of a runtime being active —
/// those are product decisions or a caller's own state, layered on top.
/// </summary>
public sealed record HardwareSnapshot
{
    /// <summary>Detected NVIDIA GPUs (the CUDA path). Empty when nvidia-smi is unavailable.</summary>
    public required IReadOnlyList<GpuInfo> Gpus { get; init; }
    /// <summary>False when nvidia-smi is not on this machine at all — no NVIDIA driver.</summary>
    public required bool NvidiaSmiAvailable { get; init; }

    /// <summary>The drive the app runs from and models live on.</summary>
    public required string DiskPath { get; init; }
    /// <summary>
    /// Free and total disk space are gigabytes held as doubles, while RAM is whole megabytes as an
    /// int. Because all three are required, every initializer must set them or the code will not
    /// compile.
    /// </summary>
    public required double DiskFreeGb { get; init; }
    /// <summary>
    /// The total is expected to be the capacity of the drive at DiskPath, the same drive whose free
    /// space is given above.
    /// </summary>
    public required double DiskTotalGb { get; init; }
    public required int TotalRamMb { get; init; }

    /// <summary>
    /// Whether an integrated display adapter is present — used to detect the render-route
    /// fallback situation.
    /// </summary>
    public bool HasIntegratedDisplayAdapter { get; init; }

    /// <summary>
    /// Per-drive disk space: the app drive plus any other local drive. Empty when not populated.
    /// </summary>
    public IReadOnlyList<DriveSpaceInfo> Drives { get; init; } = Array.Empty<DriveSpaceInfo>();

    /// <summary>
    /// Why the NVIDIA query failed when a card is present but did not answer (null when it
    /// answered).
    /// </summary>
    public NvidiaSmiQueryReading? CardQuery { get; init; }

    /// <summary>
    /// True when the CUDA runtime is not installed on this machine, so GPU acceleration
    /// cannot actually run today (distinct from "no GPU").
    /// </summary>
    public bool CppRuntimeMissing { get; init; }

    /// <summary>True when a CUDA GPU answered.</summary>
    public bool HasCudaGpu => Gpus.Count > 0;

    /// <summary>The biggest-VRAM detected GPU, or null when none.</summary>
    public GpuInfo? PrimaryGpu => Gpus.Count == 0 ? null : Gpus.MaxBy(gpu => gpu.TotalMb);
}

/// <summary>
/// The fixed physical facts of the computer: processor, RAM (+ speed when the driver reports it).
/// </summary>
public sealed record HostMachineFacts(
    string ProcessorName,
    int LogicalProcessorCount,
    int TotalRamMb,
    int? MemorySpeedMhz);
