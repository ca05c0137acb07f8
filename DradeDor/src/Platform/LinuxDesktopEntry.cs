/*
 * Decides whether to offer a Linux menu launcher. When the user accepts, it writes an SVG icon and
 * a .desktop file into the user's data home, then an empty marker file in the profile's setup
 * folder. LinuxDesktopPlaces derives every path from four inputs, so the same logic runs against
 * the real process or against chosen test values. IsDue reads the launcher and marker files; Add
 * writes the icon, then the launcher, then the marker; Remember writes only the marker.
 * LauncherFor is the shared gate: without a launchable file nothing is offered or written.
 */
using System.Text;
using Infrastructure = Calletec.Infrastructure;

namespace DradeDor.Platform;

/// <summary>
/// The places the desktop integration reads and writes, so packaging and tests share one model.
/// </summary>
internal sealed record LinuxDesktopPlaces(
    string Home,
    string XdgDataHome,
    string AppImage,
    string Profile)
{
    /// <summary>The user's applications folder under the data home.</summary>
    public string ApplicationsFolder
        => Path.Combine(DataHome, ApplicationsFolderName);

    /// <summary>The launcher's file name inside <see cref="ApplicationsFolder"/>.</summary>
    public string DesktopFile => Path.Combine(ApplicationsFolder, LinuxDesktopEntry.DesktopFileName);

    /// <summary>
    /// For example, a data home of /h/.local/share gives
    /// /h/.local/share/icons/hicolor/scalable/apps/ followed by IconName and .svg.
    /// </summary>
    public string IconFile
        => Path.Combine(DataHome, IconFolderName, IconThemeFolder, IconSize, AppsFolder, LinuxDesktopEntry.IconName + ".svg");

    /// <summary>
    /// Marks in the profile's setup folder that the offer has been made.
    /// </summary>
    public string OfferedMarker => Path.Combine(Profile, SetupFolder, LinuxDesktopEntry.OfferedMarkerName);

    private const string ApplicationsFolderName = "applications";
    private const string IconThemeFolder = "hicolor";
    private const string IconSize = "scalable";
    private const string AppsFolder = "apps";

    private const string IconFolderName = "icons";

    private const string SetupFolder = "setup";

    /// <summary>
    /// Where the launcher belongs. The XDG setting applies only when it names an
    /// absolute path, which is what the Desktop Entry Specification requires.
    /// </summary>
    private string DataHome
    {
        get
        {
            var xdg = XdgDataHome;
            // Example: XDG_DATA_HOME set to the relative "data" fails IsPathRooted, so the home's
            // .local/share is used instead. An unset variable arrives as null and takes the same
            // branch.
            return string.IsNullOrEmpty(xdg) || !Path.IsPathRooted(xdg)
                ? Path.Combine(Home, ".local", "share")
                : xdg;
        }
    }

    /// <summary>The places as the running process sees them.</summary>
    public static LinuxDesktopPlaces ThisProcess(Infrastructure.Journal.IAppDataPaths paths)
        => new(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
               Environment.GetEnvironmentVariable("XDG_DATA_HOME"),
               Environment.GetEnvironmentVariable("APPIMAGE"),
               paths.Root);
}

/// <summary>
/// Adds Calletec's launcher to a Linux user's applications menu.
///
/// This writes only the user's own store, needs no permission, and never touches
/// the system's.
/// </summary>
internal static class LinuxDesktopEntry
{
    public const string DesktopFileName = $"{IconName}.desktop";
    public const string IconName = "calletec";
    public const string OfferedMarkerName = ".add-to-apps-offered";

    /// <summary>
    /// The offer's text, in English.
    /// </summary>
    public const string OfferHeading = "Add Calletec to your apps";
    public const string AddLabel = "Add to my apps";
    public const string NotNowLabel = "Not now";

    /// <summary>
    /// Names what is added and says where it opens from before it does anything.
    /// </summary>
    public const string OfferBody =
        "Add Calletec to your apps menu, with its icon, so you can start it from there. It starts this file, and this is asked once.";

    /// <summary>
    /// The launchable file the entry would start, raising the Velopack payload to
    /// the wrapper it was extracted for.
    /// </summary>
    public static string? LauncherFor(string? appImage)
    {
        // Null, blank, relative or control-character paths give null. A newline, for one, would
        // split the Exec line of the written file into two.
        if (string.IsNullOrWhiteSpace(appImage) || !Path.IsPathRooted(appImage)
            || appImage.Any(char.IsControl))
        {
            return null;
        }

        // A path ending in .payload, say /opt/x.AppImage.payload, is cut to /opt/x.AppImage, and
        // that path is used when the file exists. Otherwise the original path itself is checked.
        if (appImage.EndsWith(".payload", StringComparison.Ordinal))
        {
            var wrapper = appImage[..^".payload".Length];
            if (File.Exists(wrapper))
            {
                return wrapper;
            }
        }

        return File.Exists(appImage) ? appImage : null;
    }

    /// <summary>
    /// Whether the offer should open at all: Linux, launchable, and neither offered
    /// nor added before. The state changes only through <see cref="Add"/> and
    /// <see cref="Remember"/>.
    /// </summary>
    /// <param name="isLinux">
    /// Passed in rather than read here, so tests can choose it.
    /// </param>
    public static bool IsDue(LinuxDesktopPlaces places, bool isLinux)
    {
        ArgumentNullException.ThrowIfNull(places);

        // The checks short-circuit, so off Linux nothing touches the disk. An existing desktop
        // file counts as added even without the marker, and the marker alone counts as offered.
        return isLinux
               && LauncherFor(places.AppImage) is { } launcher
               && !Infrastructure.Journal.AppDataPaths.IsEphemeralAppImageExtract(launcher)
               && !File.Exists(places.DesktopFile)
               && !File.Exists(places.OfferedMarker);
    }

    /// <summary>
    /// The desktop file's text, with the launcher quoted as the spec asks for Exec
    /// arguments and its backslashes escaped once more for the key's string value.
    /// </summary>
    public static string DesktopFileText(string launcher)
    {
        // Escaping happens in two rounds: Escape shapes the Exec argument, then backslashes are
        // doubled again for the key's string value. Example: /a/b$c becomes /a/b\$c, then
        // /a/b\\$c, and is then wrapped in quotes.
        var quoted = '"' + Escape(launcher).Replace("\\", "\\\\", StringComparison.Ordinal) + '"';

        var text = new StringBuilder();
        text.Append(DesktopEntryHeader);
        text.Append(DesktopTypePair);
        text.Append(DesktopNamePair);
        text.Append(DesktopCommentPair);
        // The %U field code is appended after the quoted launcher and left unescaped, so the menu
        // can still substitute the files being opened.
        text.Append("Exec=").Append(quoted).Append(' ').Append(DesktopExecFilesMark).Append('\n');
        text.Append("Icon=").Append(IconName).Append('\n');
        text.Append(DesktopTerminalFalsePair);
        text.Append(DesktopGraphicsCategory);
        text.Append(DesktopWmClassPair);
        return text.ToString();
    }

    /// <summary>Escapes the characters a quoted Exec argument reserves.</summary>
    private static string Escape(string text) => text
        .Replace("\\", "\\\\", StringComparison.Ordinal) // First, or the rest double.
        .Replace("\"", "\\\"", StringComparison.Ordinal)
        .Replace("`", "\\`", StringComparison.Ordinal)
        .Replace("$", "\\$", StringComparison.Ordinal)
        .Replace("%", "%%", StringComparison.Ordinal); // Exec's own argument sign.

    /// <summary>
    /// Writes the icon and the launcher, and remembers that the offer has been made
    /// so a later launch does not ask again. Returns false when the store cannot be
    /// written, which is said once at the call site rather than raised.
    /// </summary>
    public static bool Add(LinuxDesktopPlaces places, ReadOnlySpan<byte> icon)
    {
        ArgumentNullException.ThrowIfNull(places);

        // Without a launcher nothing is written and the marker stays absent, so no offer is
        // recorded as made.
        if (LauncherFor(places.AppImage) is not { } launcher)
        {
            return false;
        }

        try
        {
            // The icon goes first, so the Icon name already has a file when the launcher appears.
            // A failure here leaves no launcher behind.
            Directory.CreateDirectory(Path.GetDirectoryName(places.IconFile)!);
            File.WriteAllBytes(places.IconFile, icon.ToArray());
            Infrastructure.Journal.AtomicTextFile.Replace(places.DesktopFile, DesktopFileText(launcher));
            // Only a launcher that landed marks the offer met, so a failed write
            // still offers on the next launch.
            Remember(places);
            return true;
        }
        catch (Exception system) when (system is IOException or UnauthorizedAccessException)
        {
            // Only file-system and permission failures turn into false; any other exception
            // reaches the caller.
            return false;
        }
    }

    /// <summary>
    /// Records that the offer has met the user, so it is not repeated at every
    /// launch. Best effort: a setup store that cannot be written has nothing to
    /// lose beyond one repeat.
    /// </summary>
    public static void Remember(LinuxDesktopPlaces places)
    {
        ArgumentNullException.ThrowIfNull(places);

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(places.OfferedMarker)!);
            // The file is left empty because IsDue checks only whether the marker exists, never
            // its contents.
            File.WriteAllText(places.OfferedMarker, string.Empty);
        }
        catch (Exception system) when (system is IOException or UnauthorizedAccessException)
        {
        }
    }

    private const string DesktopEntryHeader = "[Desktop Entry]\n";
    private const string DesktopTypePair = "Type=Application\n";
    private const string DesktopNamePair = "Name=Calletec\n";
    private const string DesktopCommentPair = "Comment=Train a likeness from your photographs and render it, on this computer\n";
    private const string DesktopExecFilesMark = "%U";
    private const string DesktopTerminalFalsePair = "Terminal=false\n";
    private const string DesktopGraphicsCategory = "Categories=Graphics;\n";
    private const string DesktopWmClassPair = "StartupWMClass=Calletec\n";
}
