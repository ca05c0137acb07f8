/*
 * Builds, in code, the frame that shows one step. Bindings without a Source read from the frame's
 * DataContext: IsMade and IsCurrent toggle CSS-like classes and show either a check mark or an
 * accent bar. Tip becomes a tooltip card through a converter.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using DradeDor.Controls;

namespace DradeDor.Ceremony.Passage.Views;

public partial class PassageView : UserControl
{
    private Control BuildStepFrame()
    {
        var frame = new Border();
        frame.Classes.Add("frame");
        // Each BindClass adds or removes the class whenever the bound flag changes, so styles
        // keyed on "made" or "current" follow the step's state.
        frame.BindClass("made", new Binding("IsMade"), null);
        frame.BindClass("current", new Binding("IsCurrent"), null);
        frame.Bind(ToolTip.TipProperty, new Binding("Tip") { Converter = TipCardConverter.Instance });

        var panel = new Panel();
        frame.Child = panel;

        // The path is drawn in a 12-unit box, and Uniform stretch keeps its proportions when it is
        // scaled to Width and Height.
        var check = new Avalonia.Controls.Shapes.Path
        {
            Width = 12d,
            Height = 12d,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            StrokeThickness = 1.3,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Data = Geometry.Parse("M2.5,6.3 L4.8,8.6 L9.5,3.6")
        };
        // If the resource is missing or is not an IBrush, the cast yields null and the check has
        // no stroke.
        check.Stroke = this.FindResource("Brush.Ink.Low") as IBrush;
        check.Bind(Visual.IsVisibleProperty, new Binding("IsMade"));
        panel.Children.Add(check);

        var bar = new EffortBar
        {
            Width = 3d,
            Height = 16d,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        bar.SetValue(Border.BackgroundProperty, this.FindResource("Brush.Accent"));
        bar.SetValue(Border.CornerRadiusProperty, this.FindResource("Selection.BarRadius"));
        // Source = this starts the path at the view rather than the step, so ReducedMotion comes
        // from the view's own DataContext. FallbackValue keeps it false when that path cannot
        // resolve.
        bar.Bind(EffortBar.ReducedMotionProperty, new Binding("DataContext.ReducedMotion")
        {
            Source = this,
            FallbackValue = false
        });
        // The check and the bar share one centered Panel, so if both flags are true they overlap.
        bar.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));
        panel.Children.Add(bar);

        return frame;
    }
}
