/*
 * Compares file paths the way the host file system does, ignoring case on Windows and matching
 * exactly elsewhere. Both paths are first resolved to full paths, so relative and absolute forms
 * of the same file compare equal.
 */
using System;
using System.IO;

namespace Calletec.Infrastructure.Journal;

public static class HostPaths
{
    public static StringComparison Comparison
        => OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    public static StringComparer Comparer
        => OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    public static bool AreEqual(string left, string right)
        => string.Equals(
            Path.GetFullPath(left),
            Path.GetFullPath(right),
            Comparison);
}
