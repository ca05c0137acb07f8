using System.Globalization;

namespace Calletec.Infrastructure.Hardware;

/// <summary>Formats free-space byte counts for operator-facing copy.</summary>
public static class DiskSpace
{
    /// <summary>Bytes in a binary gigabyte, <c>1024³</c>.</summary>
    public const double BytesPerGb = 1024d * 1024 * 1024;

    /// <summary>Renders <paramref name="bytes"/> as <c>"NN GB free"</c> using a whole number.</summary>
    public static string DescribeFree(long bytes) =>
        string.Create(CultureInfo.InvariantCulture, $"{bytes / BytesPerGb:F0} GB free");
}
