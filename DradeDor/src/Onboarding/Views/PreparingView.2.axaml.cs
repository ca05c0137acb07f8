/*
 * Code-behind for the preparation view. The constructor loads the view's markup, and the retry
 * button's click handler passes the click on to the view model's retry command. The nested
 * builders create the item template and the items panel in code. Fonts, sizes and brushes are
 * looked up by key through the service provider that each builder receives.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using DradeDor.Onboarding.ViewModels;

namespace DradeDor.Onboarding.Views;

public partial class PreparingView : UserControl
{
    public PreparingView()
    {
        InitializeComponent();
    }

    private void OnRetryClick(object? sender, RoutedEventArgs e)
    {
        // If the DataContext is not a PreparingViewModel, for example while it is still null, the
        // click does nothing.
        if (DataContext is PreparingViewModel vm)
        {
            vm.RetryCommand.Execute(null);
        }
    }

    private partial class XamlClosure_17
    {
        // Item template: title and monospaced value on one row, caption below.
        public static object Build_2(IServiceProvider serviceProvider)
        {
            // Each item has a fixed width of 272, so a full row of three is 816 plus margins.
            // Captions wrap at that width instead of stretching the item.
            var panel = new StackPanel
            {
                Width = 272,
                Spacing = 2,
                Margin = new Thickness(0, 4, 0, 4),
            };

            // The star column takes whatever width the auto column leaves. A long title is cut off
            // with an ellipsis instead of pushing the value out of the item.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                },
            };
            panel.Children.Add(header);

            var title = new TextBlock();
            header.Children.Add(title);
            // These bindings resolve against each item's DataContext, so every item object must
            // expose Title, Value and Description.
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.SetValue(TextBlock.FontFamilyProperty, Resource(serviceProvider, "Font.Body"));
            title.SetValue(TextBlock.FontSizeProperty, Resource(serviceProvider, "Type.Body"));
            title.LineHeight = 20;
            title.TextTrimming = TextTrimming.CharacterEllipsis;

            var value = new TextBlock();
            header.Children.Add(value);
            // Column 1 is the auto-sized column.
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            value.Margin = new Thickness(8, 0, 0, 0);
            value.SetValue(TextBlock.FontFamilyProperty, Resource(serviceProvider, "Font.Mono"));
            value.SetValue(TextBlock.FontSizeProperty, Resource(serviceProvider, "Type.MonoSize"));
            value.VerticalAlignment = VerticalAlignment.Center;

            var caption = new TextBlock();
            panel.Children.Add(caption);
            caption.Bind(TextBlock.TextProperty, new Binding("Description"));
            caption.SetValue(TextBlock.FontFamilyProperty, Resource(serviceProvider, "Font.Body"));
            caption.SetValue(TextBlock.FontSizeProperty, Resource(serviceProvider, "Type.Caption"));
            caption.LineHeight = 16;
            caption.TextWrapping = TextWrapping.Wrap;
            caption.SetValue(TextBlock.ForegroundProperty, Resource(serviceProvider, "Brush.Ink.Faint"));

            return panel;
        }

        // Items panel: three items per row.
        public static object Build_3(IServiceProvider serviceProvider)
        {
            var grid = new UniformGrid();
            // Template priority ranks below a local value, so a value set directly on the grid
            // overrides the three columns.
            grid.SetValue(UniformGrid.ColumnsProperty, 3, BindingPriority.Template);
            return grid;
        }

        private static object? Resource(IServiceProvider serviceProvider, string key)
        {
            // A new extension is created for every lookup. The resource is resolved once, when the
            // item is built, so later changes to the resource do not reach controls that were
            // already built.
            return new StaticResourceExtension(key).ProvideValue(serviceProvider);
        }
    }
}
