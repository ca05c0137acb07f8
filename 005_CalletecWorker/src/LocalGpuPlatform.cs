/*
 * Whether this operating system can hold a CUDA GPU the worker could use at all: Linux (its own
 * driver) and Windows (WSL2's forwarded GPU); macOS cannot. The worker's own copy for
 * CudaDevicePresence while 006's Calletec.Infrastructure.Hardware.LocalGpuPlatform, which the app
 * also names, is missing; internal, so it never meets that one outside this assembly.
 */
namespace Calletec.Worker;

internal static class LocalGpuPlatform
{
    public static bool CanHostCuda => OperatingSystem.IsLinux() || OperatingSystem.IsWindows();
}
