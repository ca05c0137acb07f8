/*
 * Builds, in code, the visual for one answer row in a list: a two-column grid with a radio mark on
 * the left and a stacked name, text line and suggestion marker on the right. The text parts bind
 * to Label, Choice and IsAdvised on the row's data context, while the radio's checked state comes
 * from the enclosing list item.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

using Calletec.Core;

namespace DradeDor.Controls;

public partial class ImageViewerOverlay : UserControl, IDisposable
{
    private static Control BuildChoiceRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        };

        var radio = new RadioButton();
        row.Children.Add(radio);
        Grid.SetColumn(radio, 0);
        // The radio takes no focus or pointer input, so clicks and keys reach the surrounding list
        // item, and the radio only reflects that item's selection.
        radio.Focusable = false;
        radio.IsHitTestVisible = false;
        radio.MinWidth = 0;
        radio.Margin = new Thickness(0, 0, 8, 0);
        radio.VerticalAlignment = VerticalAlignment.Top;
        // This binding has a source only when the row sits inside a ListBoxItem.
        radio.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(ListBoxItem.IsSelected))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ListBoxItem),
            },
        });

        var content = new StackPanel();
        row.Children.Add(content);
        Grid.SetColumn(content, 1);

        var name = new TextBlock();
        content.Children.Add(name);
        name.Classes.Add("answerName");
        name.Bind(TextBlock.TextProperty, new Binding("Label"));

        var line = new TextBlock();
        content.Children.Add(line);
        line.Classes.Add("answerLine");
        // Line is shown through the ChoiceLine converter rather than as is.
        line.Bind(TextBlock.TextProperty, new Binding("Choice")
        {
            Converter = ChoiceLine,
        });

        var advice = new StackPanel();
        content.Children.Add(advice);
        advice.Orientation = Orientation.Horizontal;
        advice.Spacing = 6;
        advice.Margin = new Thickness(0, 4, 0, 0);
        // The dot and its label appear only while the bound item's IsAdvised is true.
        advice.Bind(Visual.IsVisibleProperty, new Binding("IsAdvised"));

        var dot = new Ellipse();
        advice.Children.Add(dot);
        dot.Classes.Add("advised");
        dot.Width = 8;
        dot.Height = 8;
        dot.VerticalAlignment = VerticalAlignment.Center;

        var adviceText = new TextBlock();
        advice.Children.Add(adviceText);
        adviceText.Classes.Add("answerLine");
        adviceText.Classes.Add("advice");
        // The label text is fixed, not bound, so it is the same on every advised row.
        adviceText.Text = SuggestsThis;

        return row;
    }
}
