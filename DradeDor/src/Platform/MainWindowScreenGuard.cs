/*
 * Keeps the main window on a screen the owner can see. A window whose saved or chosen position
 * puts its title bar outside every screen's working area (a monitor unplugged, a resolution
 * lowered) is moved back: centred on the primary screen, and shrunk to fit it when it is larger.
 * The guard acts before Show, on the first open, on activation and after arrange passes, until
 * the window is closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace DradeDor.Platform;

/// <summary>Keeps the main window on a usable screen.</summary>
internal static class MainWindowScreenGuard
{
    /// <summary>The part of the window's top edge that must stay on a screen, in pixels.</summary>
    internal const int GraspablePixels = 48;

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, object> Detached = new();

    /// <summary>Before the window shows: it starts centred on the primary screen unless placed elsewhere.</summary>
    public static void PrepareAndApplyBeforeShow(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (window.WindowStartupLocation == WindowStartupLocation.Manual && window.Position == default)
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }

    public static void ApplyOnOpened(Window window) => Apply(window);

    public static void ApplyOnActivated(Window window) => Apply(window);

    public static void TryReassertPositionAfterArrange(Window window)
    {
        if (window.IsVisible)
        {
            Apply(window);
        }
    }

    /// <summary>Stops guarding <paramref name="window"/>.</summary>
    public static void Detach(Window window) => Detached.AddOrUpdate(window, new object());

    private static void Apply(Window window)
    {
        if (Detached.TryGetValue(window, out _) || window.WindowState != WindowState.Normal
            || window.Screens is not { } screens || screens.All.Count == 0)
        {
            return;
        }

        var scaling = window.DesktopScaling;
        var width = (int)Math.Ceiling(window.Bounds.Width * scaling);
        var grasp = new PixelRect(window.Position, new PixelSize(Math.Min(Math.Max(width, 1), GraspablePixels), GraspablePixels));
        if (screens.All.Any(screen => screen.WorkingArea.Intersects(grasp)))
        {
            return;
        }

        var area = (screens.Primary ?? screens.All[0]).WorkingArea;
        var height = (int)Math.Ceiling(window.Bounds.Height * scaling);
        if (width > area.Width || height > area.Height)
        {
            window.Width = Math.Min(window.Width, area.Width / scaling);
            window.Height = Math.Min(window.Height, area.Height / scaling);
            width = Math.Min(width, area.Width);
            height = Math.Min(height, area.Height);
        }
        window.Position = new PixelPoint(area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2);
    }
}
