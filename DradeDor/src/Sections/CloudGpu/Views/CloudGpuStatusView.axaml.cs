/*
 * Builds in code the templates for a row of usage squares. Items sit in a horizontal stack 4 units
 * apart. Each item shows either a plain square or, when IsWarning is true, a warning rectangle
 * with a fill bar over it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace DradeDor.Sections.CloudGpu.Views;

public partial class CloudGpuStatusView : UserControl
{
    private static ITemplate<Panel?> CreateSegmentsPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        });

    private static IDataTemplate CreateSegmentTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var root = new Panel();

            var square = new Border();
            square.Classes.Add("square");
            square.BindClass("warn", new Binding("IsWarning"), null);
            // The square and the next panel bind to opposite values of IsWarning, so only one of
            // them shows.
            square.Bind(Visual.IsVisibleProperty, new Binding("!IsWarning"));
            root.Children.Add(square);

            var next = new Panel();
            next.Bind(Visual.IsVisibleProperty, new Binding("IsWarning"));
            root.Children.Add(next);

            var nextSquare = new Rectangle();
            nextSquare.Classes.Add("nextSquare");
            nextSquare.BindClass("warn", new Binding("IsWarning"), null);
            next.Children.Add(nextSquare);

            var nextFill = new Border();
            nextFill.Classes.Add("nextFill");
            nextFill.BindClass("warn", new Binding("IsWarning"), null);
            // Width takes BarPercent as is, in layout units. A value of 40 gives a fill 40 units
            // wide, drawn over the rectangle because it was added later.
            nextFill.Bind(Layoutable.WidthProperty, new Binding("BarPercent"));
            next.Children.Add(nextFill);

            return root;
        });
}
