/*
 * Toggles style classes on a step by comparing a given width with scaled thresholds, and reads the
 * stacked class back so callers can check the layout later.
 */
using Avalonia.Controls;
using DradeDor.Themes;

namespace DradeDor.Sections.Scenes.Views;

/// <summary>
/// Sets the narrow and stacked style classes on a step from the available width.
/// The step is narrow below 800 and stacked below 600 (both scaled), so stacked
/// implies narrow. An optional pane follows the narrow state.
/// </summary>
internal static class ScenesStepWidth
{
    public const string NarrowClass = "narrow";
    public const string StackedClass = "stacked";

    private const double NarrowWidth = 800;
    private const double StackedWidth = 600;

    public static void Apply(Control step, double width, Control? pane = null)
    {
        ArgumentNullException.ThrowIfNull(step);

        // The comparison is strict, so a width exactly at a scaled threshold keeps the wider
        // style.
        bool narrow = width < OsPreferences.Scaled(NarrowWidth);
        step.Classes.Set(NarrowClass, narrow);
        step.Classes.Set(StackedClass, width < OsPreferences.Scaled(StackedWidth));
        // A null pane is skipped, and the pane only ever receives the narrow class.
        pane?.Classes.Set(NarrowClass, narrow);
    }

    public static bool IsStacked(Control step)
    {
        ArgumentNullException.ThrowIfNull(step);

        // Reads the class that Apply set rather than recomputing it from a width.
        return step.Classes.Contains(StackedClass);
    }
}
