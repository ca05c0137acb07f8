/*
 * Builds in code the data template that draws each WorkTab as a navigation rail entry. An accent
 * bar and an icon-and-title row overlap in one Panel. Bindings follow the tab, while sizes, fonts
 * and colours come from this view's resources as each entry is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Shell;
using DradeDor.Workspace.Out;
using System;
using System.IO;

namespace DradeDor.Sections.Work.Views;

public partial class WorkShellView : UserControl
{
    private IDataTemplate CreateWorkTabTemplate()
    {
        return new FuncDataTemplate<WorkTab>((tab, scope) =>
        {
            var root = new Panel();

            var selectionBar = new Border
            {
                Name = "SelectionBar",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Registers the bar by name in the template's name scope; registration is skipped when
            // no scope is passed.
            scope?.Register("SelectionBar", selectionBar);
            // Resources are looked up through this view and stored as plain values, so each entry
            // keeps what was found when it was built.
            selectionBar.SetValue(Layoutable.WidthProperty, this.FindResource("Selection.BarThickness"));
            selectionBar.SetValue(Layoutable.HeightProperty, this.FindResource("Selection.BarLength"));
            selectionBar.SetValue(Layoutable.MarginProperty, this.FindResource("Rail.SelectionBarMargin"));
            selectionBar.SetValue(Border.CornerRadiusProperty, this.FindResource("Selection.BarRadius"));
            selectionBar.SetValue(Border.BackgroundProperty, this.FindResource("Brush.Accent"));
            // Bindings without a source use the entry's WorkTab data context, so the bar shows
            // only while IsSelected is true.
            selectionBar.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
            root.Children.Add(selectionBar);

            // With an Auto column then a star column, the icon keeps its fixed size and the title
            // gets all the remaining width.
            var content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                VerticalAlignment = VerticalAlignment.Center
            };
            content.SetValue(Grid.ColumnSpacingProperty, this.FindResource("Space.3"));
            content.SetValue(Layoutable.MarginProperty, this.FindResource("Rail.EntryContentMargin"));

            var icon = new Avalonia.Controls.Shapes.Path
            {
                Stretch = Stretch.None
            };
            icon.Classes.Add("navIcon");
            Grid.SetColumn(icon, 0);
            icon.SetValue(Layoutable.WidthProperty, this.FindResource("Icon.Size.Rail"));
            icon.SetValue(Layoutable.HeightProperty, this.FindResource("Icon.Size.Rail"));
            // NavIconConverter turns the tab's Icon into the path geometry, and Stretch None
            // leaves it unscaled inside its fixed box.
            icon.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("Icon") { Converter = NavIconConverter.Instance });
            content.Children.Add(icon);

            var label = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            label.Classes.Add("navLabel");
            Grid.SetColumn(label, 1);
            label.Bind(TextBlock.TextProperty, new Binding("Title"));
            label.SetValue(TextBlock.FontFamilyProperty, this.FindResource("Font.Body"));
            label.SetValue(TextBlock.FontSizeProperty, this.FindResource("Type.Body"));
            content.Children.Add(label);

            // The row is added after the bar, so it draws over the bar in the shared Panel cell.
            root.Children.Add(content);
            return root;
        });
    }
}
