/*
 * Lays out a run header control and a panel with up to three tiles. RunTilesPanel takes its first
 * three children, treating hidden or missing ones as absent. It puts children 1 and 2 in a left
 * column, stacked with a gap, and child 0 in a right column beside them. Measure and arrange work
 * out the same column widths and row height, so arrange depends on the desired sizes that measure
 * has just set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;

namespace DradeDor.Ceremony.Passage.Views;

/// <summary>
/// The running hero: what this subject is, and the verbs — pause / stop / resume
/// while the run owns the machine. The commands expose their own state, labels
/// and keyboard hint; the view only lays them out.
/// </summary>
public partial class RunHeaderView : UserControl
{
    public RunHeaderView()
    {
        InitializeComponent();
        RunTips.RaiseOnKeyboardFocus(this);
    }
}

/// <summary>Layout: the machine, then who computed, stretching together.</summary>
public sealed class RunTilesPanel : Avalonia.Controls.Panel
{
    public const double MachineShare = 0.6;
    public const double Gap = 8;

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // An unbounded width falls back to 720, and the panel reports that same width as its
        // desired width.
        double width = double.IsFinite(availableSize.Width) ? availableSize.Width : 720;
        var (card, computer, error) = Parts();
        var (machineWidth, computerWidth) = Columns(width, card, computer, error);

        // The second and third children stack in the left column; the first
        // stretches beside them to their combined height.
        computer?.Measure(new Avalonia.Size(machineWidth, double.PositiveInfinity));
        error?.Measure(new Avalonia.Size(machineWidth, double.PositiveInfinity));
        double machineHeight = MachineHeight(computer, error);
        card?.Measure(new Avalonia.Size(computerWidth, double.PositiveInfinity));
        return new Avalonia.Size(width, System.Math.Max(machineHeight, card?.DesiredSize.Height ?? 0));
    }

    protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize)
    {
        var (card, computer, error) = Parts();
        double width = finalSize.Width;
        var (machineWidth, computerWidth) = Columns(width, card, computer, error);
        double height = System.Math.Max(MachineHeight(computer, error), card?.DesiredSize.Height ?? 0);

        double tileY = 0;
        if (computer is not null)
        {
            computer.Arrange(new Avalonia.Rect(0, tileY, machineWidth, computer.DesiredSize.Height));
            tileY += computer.DesiredSize.Height + Gap;
        }
        error?.Arrange(new Avalonia.Rect(0, tileY, machineWidth, error.DesiredSize.Height));

        // Child 0 starts at x 0 when the left column is empty, otherwise after the column and the
        // gap. It is stretched to the full row height even when its own desired height is smaller.
        card?.Arrange(new Avalonia.Rect(computer is null && error is null ? 0 : machineWidth + Gap, 0, computerWidth, height));
        return new Avalonia.Size(width, height);
    }

    private static (double Machine, double Computer) Columns(
        double width, Avalonia.Controls.Control? error, Avalonia.Controls.Control? card, Avalonia.Controls.Control? computer)
    {
        // Both columns get the whole width when child 0 is absent, or when children 1 and 2 are
        // both absent, because then only one side is laid out.
        if ((card is null && computer is null) || error is null)
        {
            return (width, width);
        }
        // For a width of 500: (500 - 8) * 0.6 = 295.2, floored to 295 for the left column, which
        // leaves 500 - 8 - 295 = 197 for child 0.
        double machineWidth = System.Math.Floor(System.Math.Max(0, width - Gap) * MachineShare);
        return (machineWidth, System.Math.Max(0, width - Gap - machineWidth));
    }

    private static double MachineHeight(Avalonia.Controls.Control? card, Avalonia.Controls.Control? computer) =>
        (card?.DesiredSize.Height ?? 0) + (card is not null && computer is not null ? Gap : 0) + (computer?.DesiredSize.Height ?? 0);

    /// <summary>
    /// Hidden children count as absent, so they take up no room and add no gap.
    /// </summary>
    private (Avalonia.Controls.Control? Machine, Avalonia.Controls.Control? Computer, Avalonia.Controls.Control? Error) Parts()
    {
        Avalonia.Controls.Control? Visible(int index) =>
            index < Children.Count && Children[index].IsVisible ? Children[index] : null;
        return (Visible(0), Visible(1), Visible(2));
    }
}
