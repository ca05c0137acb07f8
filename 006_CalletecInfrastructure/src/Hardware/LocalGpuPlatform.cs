/*
 * Whether this operating system can hold a CUDA GPU the app could train on at all: Linux (its own
 * driver) and Windows (WSL2's forwarded GPU); macOS cannot. Off CUDA the app offers the rented card
 * instead of local training.
 */
namespace Calletec.Infrastructure.Hardware;

/// <summary>The platform's CUDA capability.</summary>
public static class LocalGpuPlatform
{
    /// <summary>True where a CUDA GPU can be hosted.</summary>
    public static bool CanHostCuda => OperatingSystem.IsLinux() || OperatingSystem.IsWindows();
}
