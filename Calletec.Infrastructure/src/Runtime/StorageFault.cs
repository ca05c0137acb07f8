/*
 * Tells a full volume or an exhausted quota, and a location that refuses writes, apart from other
 * file-system failures, by the error code the operating system gave.
 */
using Calletec.Runtime.Provisioning;

namespace Calletec.Infrastructure.Runtime;

public static class StorageFault
{
    // Windows: ERROR_HANDLE_DISK_FULL, ERROR_DISK_FULL, ERROR_DISK_QUOTA_EXCEEDED.
    private static readonly int[] WindowsFull = [0x27, 0x70, 0x718];

    // Unix: ENOSPC, EDQUOT (Linux 122, macOS 69).
    private static readonly int[] UnixFull = [28, 122, 69];

    public static bool IsStorageFull(Exception error)
    {
        for (var current = error; current is not null; current = current.InnerException)
        {
            if (current is IOException)
            {
                var code = current.HResult & 0xFFFF;
                if (OperatingSystem.IsWindows() ? WindowsFull.Contains(code) : UnixFull.Contains(code) || WindowsFull.Contains(code))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>The uv failure cause a file-system failure stands for.</summary>
    public static UvFailureCause Classify(Exception fault)
    {
        ArgumentNullException.ThrowIfNull(fault);
        if (IsStorageFull(fault))
        {
            return UvFailureCause.StorageFull;
        }

        return fault is UnauthorizedAccessException or IOException
            ? UvFailureCause.StorageUnwritable
            : UvFailureCause.Unknown;
    }
}
