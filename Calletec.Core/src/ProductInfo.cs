/*
 * Reads back the build identity stamped into this assembly at build time. Version comes from the
 * informational version, with everything after the first '+' dropped, so "1.2.3+abc" becomes
 * "1.2.3". ReleaseDate and WorkerImage come from Stamped, which looks up metadata attributes by
 * key. Every property reads the attributes again on each access, since nothing is cached. A
 * missing stamp falls back to "0.0.0" for the version and null for the other two, instead of
 * throwing.
 */
using System.Globalization;
using System.Reflection;

namespace Calletec.Core;

/// <summary>
/// The build-time identity every Calletec binary carries: its name, its
/// version, and the release date that version was cut.
///
/// The version and date are not hand-maintained constants. Both travel with
/// the assembly as MSBuild properties (<c>CalletecVersionMajor</c> /
/// <c>CalletecVersionMinor</c> / <c>CalletecVersionPatch</c> /
/// <c>CalletecReleaseDate</c> in the repo-root <c>Directory.Build.props</c>) and
/// are stamped in by the csproj. This type only reads them back out. The stamped
/// value rides in the assembly's <see cref="AssemblyInformationalVersionAttribute"/>
/// plus one <see cref="AssemblyMetadataAttribute"/> for the release date, so nothing
/// at runtime needs the original build inputs.
/// </summary>
public static class ProductInfo
{
    public const string Name = "Calletec";

    /// <summary>The stamped version text without any build-metadata suffix, or "0.0.0"
    /// when the assembly carries none.</summary>
    public static string Version =>
        typeof(ProductInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    /// <summary>The day the stamped version was cut, or <c>null</c> when this
    /// binary somehow carries no parseable date (so a consumer can render nothing
    /// rather than a bogus one).</summary>
    public static DateOnly? ReleaseDate =>
        DateOnly.TryParseExact(
            Stamped("ReleaseDate"), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var r
        ) ? r : null;

    /// <summary>The worker image reference stamped into the assembly, so a remote node can
    /// pull the SAME worker build this binary was cut at. Null when the assembly was built
    /// without the stamp or the stamped value is blank.</summary>
    public static string? WorkerImage
    {
        get
        {
            var stamped = Stamped("WorkerImage");
            // A value that is only whitespace counts as unstamped. A real value is trimmed, so "
            // a  " comes back as "a".
            return string.IsNullOrWhiteSpace(stamped) ? null : stamped.Trim();
        }
    }

    /// <summary>
    /// Keys match case-sensitively. If several attributes share a key, the first one wins. With no
    /// match, the result is null, which ReleaseDate's parse and WorkerImage's blank check both
    /// treat as unstamped.
    /// </summary>
    private static string? Stamped(string key) =>
        typeof(ProductInfo).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.Ordinal))
            ?.Value;
}
