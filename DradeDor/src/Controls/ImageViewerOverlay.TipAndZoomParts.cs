/*
 * Builds the photo viewer overlay's visual pieces in code: a tip card whose heading and line list
 * bind to Heading and Lines of the current data context, a host that shows the bound Tip through the
 * "TipCardTemplate" resource, two zoom glyphs, and spaced stack panels for item lists. Each zoom
 * glyph's panel holds a hidden text block whose Foreground becomes the icon's Fill, so styles that
 * colour that text block recolour the icon. Resources are looked up once, when a builder runs, and
 * a missing key leaves the template or geometry null.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace DradeDor.Controls;

public partial class ImageViewerOverlay : UserControl, IDisposable
{
    // Tip card: a heading followed by one line per photograph fact.
    private Control BuildTipCard()
    {
        var card = new StackPanel
        {
            Width = 228,
            Margin = new Thickness(4, 6, 4, 6),
            Spacing = 6,
        };

        var heading = new TextBlock();
        heading.Classes.Add("tipHeading");
        heading.Bind(TextBlock.TextProperty, new Binding("Heading"));
        card.Children.Add(heading);

        var lines = new ItemsControl();
        card.Children.Add(lines);
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
        lines.ItemsPanel = new FuncTemplate<Panel?>(BuildTipLinesPanel);
        // The item is ignored here; the line's bindings read Text, IsAdvice and IsQuiet from the
        // PhotographLine it receives as data context.
        lines.ItemTemplate = new FuncDataTemplate<PhotographLine>((_, _) => BuildTipLine());

        return card;
    }

    private static Panel BuildTipLinesPanel()
    {
        var panel = new StackPanel();
        // Template priority sets the 6-pixel gap, but a local value set later still overrides it.
        panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
        return panel;
    }

    private static Control BuildTipLine()
    {
        var line = new TextBlock();
        line.Classes.Add("tipLine");
        // These classes switch on and off with the bound flags, so styles can target
        // "tipLine.advice" or "tipLine.quiet".
        line.BindClass("advice", new Binding("IsAdvice"), null);
        line.BindClass("quiet", new Binding("IsQuiet"), null);
        line.Bind(TextBlock.TextProperty, new Binding("Text"));
        return line;
    }

    // Presents the bound tip through the shared tip card template.
    private Control BuildTipHost()
    {
        var host = new ContentControl();
        host.Bind(ContentControl.ContentProperty, new Binding("Tip") { Priority = BindingPriority.Template });
        host.SetValue(
            ContentControl.ContentTemplateProperty,
            this.FindResource("TipCardTemplate") as IDataTemplate,
            BindingPriority.Template);
        return host;
    }

    private Control BuildZoomOutGlyph() => BuildZoomGlyph("PART_ZoomOutInk", "PART_ZoomOutGlyph", "Icon.ZoomOut");

    private Control BuildZoomInGlyph() => BuildZoomGlyph("PART_ZoomInInk", "PART_ZoomInGlyph", "Icon.ZoomIn");

    private Control BuildZoomGlyph(string inkName, string glyphName, string iconKey)
    {
        var panel = new Panel();
        var scope = new NameScope();
        // Giving each panel its own name scope registers the ink and glyph names locally to that
        // panel.
        NameScope.SetNameScope(panel, scope);

        // Hidden carrier: its Foreground is the glyph's fill colour.
        var ink = new TextBlock { Name = inkName };
        scope.Register(inkName, ink);
        ink.Bind(TextBlock.TextProperty, new Binding());
        ink.IsVisible = false;
        panel.Children.Add(ink);

        var glyph = new Path
        {
            Name = glyphName,
            Width = 16,
            Height = 16,
        };
        scope.Register(glyphName, glyph);
        glyph.Bind(Path.DataProperty, glyph.GetResourceObservable(iconKey));
        // The fill follows the hidden ink's Foreground, so a style that changes that foreground
        // recolours the icon.
        glyph[!Shape.FillProperty] = ink[!TextBlock.ForegroundProperty];
        panel.Children.Add(glyph);

        return panel;
    }

    private static Panel BuildSpacedItemsPanel()
    {
        var panel = new StackPanel();
        // Same pattern as the tip lines panel, with an 8-pixel gap.
        panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
        return panel;
    }
}
