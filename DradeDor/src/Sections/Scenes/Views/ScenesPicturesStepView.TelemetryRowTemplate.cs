/*
 * Builds, in code, the data template for each transfer-statistics row: a two-column grid whose
 * text blocks bind to the row's label and sent-bytes text, styled by looking up shared resources
 * on this view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using DradeDor.Ceremony.Passage;

namespace DradeDor.Sections.Scenes.Views;

public partial class ScenesPicturesStepView : UserControl
{
    // One row of the passage telemetry list: a caption on the left, the sent byte count on the right.
    private IDataTemplate BuildTelemetryRowTemplate()
    {
        // Each row gets its own new grid, and the item argument is ignored because the text
        // arrives through bindings on the inherited DataContext.
        return new FuncDataTemplate<PassageTelemetryRow>((_, _) =>
        {
            // The caption column sizes to its text, then comes a 10-pixel gap, and the byte figure
            // takes the remaining width.
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,10,*") };

            var caption = new TextBlock { LineHeight = 16 };
            g.Children.Add(caption);
            Grid.SetColumn(caption, 0);
            ApplyResource(caption, TextBlock.FontFamilyProperty, "Font.Body");
            ApplyResource(caption, TextBlock.FontSizeProperty, "Type.Caption");
            ApplyResource(caption, TextBlock.ForegroundProperty, "Brush.Ink.Faint");
            caption.Bind(TextBlock.TextProperty, new Binding(nameof(PassageTelemetryRow.Label)));

            var tb = new TextBlock { LineHeight = 16 };
            g.Children.Add(tb);
            Grid.SetColumn(tb, 2);
            ApplyResource(tb, TextBlock.FontFamilyProperty, "Font.Mono");
            ApplyResource(tb, TextBlock.FontSizeProperty, "Type.Caption");
            ApplyResource(tb, TextBlock.ForegroundProperty, "Brush.Ink.High");
            tb.Bind(TextBlock.TextProperty, new Binding(nameof(PassageTelemetryRow.SentBytesText)));

            return g;
        });
    }

    private void ApplyResource(TextBlock text, AvaloniaProperty property, string key)
    {
        // The resource is looked up once and copied as a fixed value. A key that is not found
        // leaves the property at its default, and later changes to the resource are not picked up.
        if (this.FindResource(key) is { } value)
            text.SetValue(property, value);
    }
}
