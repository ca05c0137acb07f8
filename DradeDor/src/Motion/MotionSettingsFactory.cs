/*
 * Decides whether the desktop asks for reduced motion. Windows gets its own settings type.
 * Elsewhere the answer comes from one desktop tool: defaults on macOS, kreadconfig6 then
 * kreadconfig5 under KDE, and gsettings otherwise. Ask finds the tool, runs it through
 * ProcessRunner with a one-second deadline and returns its trimmed stdout or null.
 * DesktopReducesMotion turns that text into a boolean, which DefaultMotionSettings wraps.
 */
using Calletec.Infrastructure.Processes;

namespace DradeDor.Motion;

public static class MotionSettingsFactory
{
    /// <summary>How long any one desktop question may take; a silent one must not hold the start up.</summary>
    internal static readonly TimeSpan AskTimeout = TimeSpan.FromSeconds(1);

    public static IMotionSettings Create()
    {
        if (OperatingSystem.IsWindows()) return new WindowsMotionSettings();

        // A tool that cannot be found or gives no answer reads as motion allowed.
        return Create(
            OperatingSystem.IsMacOS(),
            Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP"),
            Ask);
    }

    /// <summary>
    /// The desktop's reduced-motion reading, from an injected reader.
    /// <paramref name="ask"/> returns a desktop tool's stdout, bounded by <see cref="AskTimeout"/>,
    /// and <c>null</c> whenever nothing can be said; the factory does not care how those answers
    /// are obtained.
    /// </summary>
    internal static IMotionSettings Create(bool isMacOs, string? desktop, Func<string, string, string?> ask)
    {
        ArgumentNullException.ThrowIfNull(ask);
        // The reading is taken once, here, and handed over as a fixed boolean.
        return new DefaultMotionSettings(DesktopReducesMotion(isMacOs, desktop, ask));
    }

    private static bool DesktopReducesMotion(bool isMacOs, string? desktop, Func<string, string, string?> ask)
    {
        if (isMacOs)
        {
            // True when the key is 1/true; the tool is resolved to its absolute path so a hostile
            // PATH cannot substitute it.
            var reduced = ask("defaults", "read com.apple.universalaccess reduceMotion");
            // Only exact matches after trimming count. A "0", "false", null or any other text
            // means motion is allowed.
            return reduced is "1" or "true";
        }

        if (desktop?.Contains("KDE", StringComparison.OrdinalIgnoreCase) == true)
        {
            // Plasma 6 ships kreadconfig6; Plasma 5 only kreadconfig5, whose answer
            // is used when the first is absent.
            var factor = ask("kreadconfig6", "--file kdeglobals --group KDE --key AnimationDurationFactor")
                         ?? ask("kreadconfig5", "--file kdeglobals --group KDE --key AnimationDurationFactor");
            // Only an exact zero counts; any other factor, such as 0.5, reads as not reduced.
            return factor is "0" or "0.0";
        }

        // GNOME and most others: "false" when animations are off.
        return ask("gsettings", "get org.gnome.desktop.interface enable-animations") == "false";
    }

    /// <summary>
    /// The full path of <paramref name="tool"/> in <paramref name="path"/>'s segments, or null.
    /// Only absolute segments count: this process's working directory must never answer for a
    /// desktop query.
    /// </summary>
    internal static string? FullPathOf(string tool, string? path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tool);
        // A null or empty PATH finds nothing, while a null, empty or whitespace tool name throws
        // instead.
        if (string.IsNullOrEmpty(path)) return null;

        foreach (var segment in path.Split(
                     Path.PathSeparator,
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Segments are tried in PATH order and the first existing file wins. Relative ones
            // such as "." or "bin" are skipped.
            if (!Path.IsPathFullyQualified(segment)) continue;
            var candidate = Path.Join(segment, tool);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>The real desktop: the named tool on this process's PATH, or null.</summary>
    private static string? Resolve(string tool)
    {
        // "defaults" is pinned to its system location rather than looked up on PATH.
        if (string.Equals(tool, "defaults", StringComparison.Ordinal))
            return File.Exists("/usr/bin/defaults") ? "/usr/bin/defaults" : null;

        return FullPathOf(tool, Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// The tool's stdout through the process runner with a deadline, or null for any failure:
    /// missing tool, error exit, deadline, output fault.
    /// </summary>
    private static string? Ask(string tool, string arguments)
    {
        var resolved = Resolve(tool);
        if (resolved is null) return null;

        // Arguments are split on single spaces, so no argument passed here may contain one.
        var spec = new ProcessSpec
        {
            FileName = resolved,
            Arguments = arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries),
            InjectPythonUtf8 = false,
            Deadline = AskTimeout
        };

        try
        {
            // Task.Run moves the asynchronous run onto the thread pool, and the caller blocks
            // until it finishes or its deadline passes.
            var result = Task.Run(() => new ProcessRunner().RunAsync(spec)).GetAwaiter().GetResult();
            if (result.ExitCode != 0 || result.TimedOut || result.Cancelled || result.OutputFault is not null)
                return null;

            // Stderr lines are dropped. The remaining lines are joined and trimmed, so a trailing
            // newline cannot spoil the exact matches above.
            return string.Join(
                Environment.NewLine,
                result.Output.Where(line => line.Channel == OutputChannel.StandardOutput).Select(line => line.Text)).Trim();
        }
        catch (Exception exception) when (
            exception is ProcessStartException
                      or InvalidOperationException
                      or PlatformNotSupportedException
                      or IOException)
        {
            // Only these exception types become null; any other propagates to the caller.
            return null;
        }
    }
}
