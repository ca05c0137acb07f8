/*
 * Marks the cards that stand in front of a night sky (the Occludes flag a view sets on them).
 */
using Avalonia;
using Avalonia.Controls;

namespace DradeDor.Ceremony.Constellation;

public static class ConstellationCanvas
{
    public static readonly AttachedProperty<bool> OccludesProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("Occludes", typeof(ConstellationCanvas));

    public static bool GetOccludes(Control element) => element.GetValue(OccludesProperty);

    public static void SetOccludes(Control element, bool value) => element.SetValue(OccludesProperty, value);
}
