/*
 * Whether this operating system can hold a CUDA GPU this computer could use at all: Linux (its
 * own driver) and Windows (WSL2's forwarded GPU); macOS cannot.
 */
namespace Calletec.Infrastructure.Hardware;

public static class LocalGpuPlatform
{
    public static bool CanHostCuda => OperatingSystem.IsLinux() || OperatingSystem.IsWindows();
}
