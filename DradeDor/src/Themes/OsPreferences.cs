/*
 * The OS preferences the app follows: reduced motion, as an inherited attached value a window
 * takes from the desktop when it follows the OS, and the text scale, read once at start and
 * applied to the theme's type sizes. Scaled multiplies a layout size by the applied text scale,
 * so widths chosen for text grow with it.
 */
using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;

namespace DradeDor.Themes;

/// <summary>The OS preferences the app follows.</summary>
public sealed class OsPreferences : AvaloniaObject
{
    /// <summary>How long one question to the desktop may take.</summary>
    internal static readonly TimeSpan AskTimeout = TimeSpan.FromSeconds(1);

    /// <summary>The smallest and largest text scale the layout is made for.</summary>
    internal const double LeastScale = 1.0;
    internal const double MostScale = 2.0;

    /// <summary>Set on a window: its reduced-motion value follows the desktop's.</summary>
    public static readonly AttachedProperty<bool> FollowProperty =
        AvaloniaProperty.RegisterAttached<OsPreferences, Window, bool>("Follow");

    /// <summary>True under a window whose owner asked the OS for reduced motion; inherited.</summary>
    public static readonly AttachedProperty<bool> ReducedMotionProperty =
        AvaloniaProperty.RegisterAttached<OsPreferences, AvaloniaObject, bool>("ReducedMotion", inherits: true);

    private static readonly Lazy<bool> DesktopReducesMotion = new(ReadReducedMotion);

    static OsPreferences()
    {
        FollowProperty.Changed.AddClassHandler<Window>((window, e) =>
        {
            if (e.NewValue is true)
            {
                window.SetValue(ReducedMotionProperty, DesktopReducesMotion.Value);
            }
            else
            {
                window.ClearValue(ReducedMotionProperty);
            }
        });
    }

    private OsPreferences()
    {
    }

    public static bool GetFollow(Window window) => window.GetValue(FollowProperty);

    public static void SetFollow(Window window, bool value) => window.SetValue(FollowProperty, value);

    public static bool GetReducedMotion(AvaloniaObject target) => target.GetValue(ReducedMotionProperty);

    public static void SetReducedMotion(AvaloniaObject target, bool value) => target.SetValue(ReducedMotionProperty, value);

    /// <summary>The text scale applied to the app; 1 until <see cref="ApplyTextScale"/> runs.</summary>
    public static double TextScale { get; private set; } = 1.0;

    /// <summary>A layout size made for text at 100 %, grown with the applied text scale.</summary>
    public static double Scaled(double size) => size * TextScale;

    /// <summary>
    /// The desktop's text scale, held to 1 to 2; 1 when the desktop says nothing.
    /// </summary>
    public static double ReadTextScale()
    {
        var answer = OperatingSystem.IsLinux()
            ? Ask("gsettings", "get org.gnome.desktop.interface text-scaling-factor")
            : null;
        return double.TryParse(answer, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) && scale > 0
            ? Math.Clamp(scale, LeastScale, MostScale)
            : LeastScale;
    }

    /// <summary>
    /// Applies <paramref name="scale"/> to the application: every <c>Type.*</c> size in its
    /// resources is multiplied by it, and <see cref="Scaled"/> follows it from then on.
    /// </summary>
    public static void ApplyTextScale(Application application, double scale)
    {
        ArgumentNullException.ThrowIfNull(application);
        scale = Math.Clamp(scale, LeastScale, MostScale);
        TextScale = scale;
        if (scale == 1.0)
        {
            return;
        }
        foreach (var dictionary in application.Resources.MergedDictionaries.OfType<IResourceDictionary>())
        {
            foreach (var key in dictionary.Keys.OfType<string>().Where(key => key.StartsWith("Type.", StringComparison.Ordinal)).ToArray())
            {
                if (dictionary[key] is double size)
                {
                    application.Resources[key] = size * scale;
                }
            }
        }
    }

    private static bool ReadReducedMotion()
    {
        if (!OperatingSystem.IsLinux())
        {
            return false;
        }
        // GNOME and the desktops that share its settings turn animations off with this key.
        return Ask("gsettings", "get org.gnome.desktop.interface enable-animations") is "false";
    }

    /// <summary>A desktop tool's trimmed answer, or null when it is absent, silent or slow.</summary>
    private static string? Ask(string tool, string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(tool, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            if (process is null)
            {
                return null;
            }
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(AskTimeout) || process.ExitCode != 0)
            {
                try { process.Kill(); } catch (InvalidOperationException) { }
                return null;
            }
            return output.Result.Trim().Trim('\'');
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return null;
        }
    }
}
