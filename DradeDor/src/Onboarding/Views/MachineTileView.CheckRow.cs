/*
 * Builds the on-screen row for one preparation check and closes a host's tooltip when the pointer
 * leaves. BuildCheckRow stacks a header (label and value), a gauge panel and a note. Each part
 * binds by property name to the row's DataContext, and any part whose data is null or empty is
 * hidden. Fonts and the note brush are looked up once from this view's resources through ApplyFont
 * and FindResource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace DradeDor.Onboarding.Views;

public partial class MachineTileView : UserControl
{
    // PointerEntered/PointerExited bubble, so an exit can arrive while the pointer is
    // still over the host. The exit only closes the tooltip when keyboard focus hasn't
    // moved into the host.
    private static void OnHostExit(object? sender, PointerEventArgs e)
    {
        // Only Panel senders are handled; any other sender leaves the tooltip unchanged.
        if (sender is not Panel host)
            return;

        // Posting at Input priority reads focus after the current event finishes instead of while
        // it is still bubbling.
        Dispatcher.UIThread.Post(() =>
        {
            if (!host.IsKeyboardFocusWithin)
                ToolTip.SetIsOpen(host, false);
        },
        DispatcherPriority.Input);
    }

    // Row for one preparation check: label and value, optional gauge, optional note.
    private Control BuildCheckRow()
    {
        var row = new StackPanel
        {
            Width = 272,
            Spacing = 2,
            Margin = new Thickness(0, 4, 0, 4)
        };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        row.Children.Add(header);

        var label = new TextBlock { LineHeight = 20 };
        header.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        ApplyFont(label, "Font.Body", "Type.Body");

        var value = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        header.Children.Add(value);
        // Column 0 is star-sized, so the label takes the leftover width and the value sits at the
        // right edge.
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Bind(Visual.IsVisibleProperty, new Binding("Value")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        ApplyFont(value, "Font.Mono", "Type.MonoSize");

        var gaugeHost = new Panel();
        row.Children.Add(gaugeHost);
        // Hiding the whole host when Gauge is null leaves no empty gap in the row.
        gaugeHost.Bind(Visual.IsVisibleProperty, new Binding("Gauge")
        {
            Converter = ObjectConverters.IsNotNull
        });

        var gauge = new MachineGaugeView();
        gaugeHost.Children.Add(gauge);
        // The gauge gets the Gauge object itself as its DataContext.
        gauge.Bind(DataContextProperty, new Binding("Gauge"));

        var note = new TextBlock
        {
            LineHeight = 16,
            TextWrapping = TextWrapping.Wrap
        };
        row.Children.Add(note);
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        note.Bind(Visual.IsVisibleProperty, new Binding("Note")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        ApplyFont(note, "Font.Body", "Type.Caption");
        // If this key is missing or is not a brush, the note keeps its inherited foreground.
        if (this.FindResource("Brush.Ink.Faint") is IBrush faint)
            note.Foreground = faint;

        return row;
    }

    private void ApplyFont(TextBlock block, string familyKey, string sizeKey)
    {
        // Values are assigned once here, so later changes to these resources are not picked up.
        if (this.FindResource(familyKey) is FontFamily family)
            block.FontFamily = family;
        if (this.FindResource(sizeKey) is double size)
            block.FontSize = size;
    }
}
