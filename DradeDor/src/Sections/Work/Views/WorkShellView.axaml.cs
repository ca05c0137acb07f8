using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using DradeDor.Controls;
using DradeDor.Motion;

namespace DradeDor.Sections.Work.Views;

/// <summary>
/// The Work section's skeleton: its navigation pane, the screen title and its step band, the
/// active tab, the activity row, and the toast stack.
/// </summary>
public partial class WorkShellView : UserControl
{
    /// <summary>The named areas culled as a set to turn the screen around.</summary>
    private static readonly string[] AroundTheScreen = ["NavPane", "ScreenTitle", "ActivityRow", "Toasts"];

    /// <summary>The arrival curve — the decelerate-out shape, through the spline factory.</summary>
    private static readonly Easing ArrivalCurve =
        SplineEasingFactory.FromControlPoints(0.33, 0, 0.1, 1);

    /// <summary>The departure curve — the accelerate-out shape, through the same factory.</summary>
    private static readonly Easing DepartureCurve =
        SplineEasingFactory.FromControlPoints(0.8, 0, 0.78, 1);

    /// <summary>Finds a named area of the view.</summary>
    private Control? FindArea(string name) => this.FindControl<Control>(name);
}
