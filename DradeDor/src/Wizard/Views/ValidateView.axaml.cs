/*
 * Builds, in code, the controls for one meter row, one failure or warning message, one labelled
 * item, and the wrapping panels that hold them. Each control binds by property path to whatever
 * object becomes its DataContext. The instance builders style text from resources found through
 * this view. The static builders rely on style classes instead. A meter's fill spans its track and
 * is drawn through a transform built from the bound Percent, gaining the warn class while
 * IsWarning is true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using DradeDor.Navigation;

namespace DradeDor.Wizard.Views;

public partial class ValidateView : UserControl
{
    public ValidateView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Searches this control's resource scope, so results depend on where the view sits in the
    /// tree; a missing key yields null.
    /// </summary>
    private object? Resource(string key) => this.TryFindResource(key, out var value) ? value : null;

    private Control BuildMeterRow()
    {
        // Label and bar split the leftover width equally, while the middle column takes the
        // figures' natural width, at least 96.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            Margin = new Thickness(0, 0, 0, 8)
        };

        var label = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(label, 0);
        // The paths Label, Used, Limit, Percent and IsWarning all resolve against the row's
        // DataContext.
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.SetValue(TextBlock.FontFamilyProperty, Resource("Font.Body"));
        label.SetValue(TextBlock.FontSizeProperty, Resource("Type.Body"));
        label.SetValue(TextBlock.ForegroundProperty, Resource("Brush.Ink.High"));
        row.Children.Add(label);

        var figures = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            MinWidth = 96,
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(figures, 1);

        var used = new TextBlock();
        // The figure class supplies the font family and colour here, whereas the limit sets its
        // monospace font and low-ink brush directly.
        used.Classes.Add("figure");
        used.SetValue(TextBlock.FontSizeProperty, Resource("Type.Body"));
        used.Bind(TextBlock.TextProperty, new Binding("Used"));
        figures.Children.Add(used);

        var separator = new TextBlock
        {
            Text = "/",
            VerticalAlignment = VerticalAlignment.Center
        };
        separator.SetValue(TextBlock.FontFamilyProperty, Resource("Font.Body"));
        separator.SetValue(TextBlock.FontSizeProperty, Resource("Type.Body"));
        separator.SetValue(TextBlock.ForegroundProperty, Resource("Brush.Ink.Low"));
        figures.Children.Add(separator);

        var limit = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        limit.Bind(TextBlock.TextProperty, new Binding("Limit"));
        limit.SetValue(TextBlock.FontFamilyProperty, Resource("Font.Mono"));
        limit.SetValue(TextBlock.FontSizeProperty, Resource("Type.Body"));
        limit.SetValue(TextBlock.ForegroundProperty, Resource("Brush.Ink.Low"));
        figures.Children.Add(limit);

        row.Children.Add(figures);

        var track = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetColumn(track, 2);
        track.Classes.Add("track");

        var fill = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            RenderTransformOrigin = new RelativePoint(0, 0.5, RelativeUnit.Relative)
        };
        fill.Classes.Add("fill");
        // Adds the warn class while IsWarning is true and removes it when false.
        fill.BindClass("warn", new Binding("IsWarning"), null);
        fill.Bind(Visual.RenderTransformProperty, new Binding("Percent")
        {
            Converter = PercentScaleXConverter.Instance
        });
        track.Child = fill;

        row.Children.Add(track);

        return row;
    }

    private static Control BuildFailIssue()
    {
        var issue = new TextBlock
        {
            Margin = new Thickness(0, 2, 0, 0)
        };
        issue.Classes.Add("issue");
        issue.Classes.Add("fail");
        // A path-less binding uses the DataContext itself as the text, so each failure entry is
        // expected to be the message.
        issue.Bind(TextBlock.TextProperty, new Binding());
        return issue;
    }

    private static Control BuildWarnIssue()
    {
        var issue = new TextBlock
        {
            Margin = new Thickness(0, 2, 0, 0)
        };
        issue.Classes.Add("issue");
        issue.Classes.Add("warn");
        // Same as the failure builder except for the warn class, which styles warnings
        // differently.
        issue.Bind(TextBlock.TextProperty, new Binding());
        return issue;
    }

    private static Panel BuildIssuesPanel()
    {
        // Messages flow left to right and wrap to a new line when the row is full.
        return new WrapPanel { Orientation = Orientation.Horizontal };
    }

    private Control BuildItem()
    {
        var item = new TextBlock();
        item.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The Detail value appears as a hover tooltip over the item's name.
        item.Bind(ToolTip.TipProperty, new Binding("Detail"));
        item.SetValue(TextBlock.FontFamilyProperty, Resource("Font.Body"));
        item.SetValue(TextBlock.FontSizeProperty, Resource("Type.Body"));
        return item;
    }

    private static Panel BuildItemsPanel()
    {
        return new WrapPanel { Orientation = Orientation.Horizontal };
    }
}
