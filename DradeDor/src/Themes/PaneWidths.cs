namespace DradeDor.Themes;

/// <summary>The widths the side pane may take: 200 to 400, as a drag on it is clamped.</summary>
public static class PaneWidths
{
    public const double Narrowest = 200;

    public const double Widest = 400;

    /// <summary>The width brought into the pane's range; a stored width that is not a number reads as the narrowest.</summary>
    public static double Clamp(double width) => double.IsNaN(width) ? Narrowest : Math.Clamp(width, Narrowest, Widest);
}
