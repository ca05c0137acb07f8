/*
 * Builds the visual tree for one GPU offer card in code and returns its root border. A bordered
 * grid holds a selection radio button down the left, the title and facts row on top, and detail
 * and warning rows beneath the title. Every text and state comes from a binding on the card's data
 * context by property name, and every font, size and brush comes from a theme resource key, so the
 * card follows view model changes and theme swaps without being rebuilt. The detail brush alone is
 * read from the data context of the enclosing ItemsControl rather than from the card's own
 * context.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace DradeDor.Sections.CloudGpu.Views;

public partial class CloudGpuStatusView : UserControl
{
    private partial class XamlClosure_21
    {
        /// <summary>
        /// Each call creates a fresh, independent set of controls, so every card in a list owns its
        /// own tree; the result is typed as object but is always the Border built below.
        /// </summary>
        public static object Build_3(IServiceProvider param)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0),
                Padding = new Thickness(16.0, 12.0, 16.0, 12.0),
                Margin = new Thickness(0.0, 0.0, 0.0, 8.0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                UseLayoutRounding = true
            };
            // Resource observables, rather than one-time lookups, keep the surface, divider and
            // corner values in step when the theme's resources change at runtime.
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("Brush.Surface"));
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Brush.Divider"));
            border.Bind(Border.CornerRadiusProperty, border.GetResourceObservable("Corner.Surface"));

            // The three columns are the selector, the stretching text column and the facts block;
            // the three rows are the title line, the detail line and the warning line.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
            };
            border.Child = grid;

            var radioButton = new RadioButton
            {
                Margin = new Thickness(0.0, 0.0, 12.0, 0.0),
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetRow(radioButton, 0);
            Grid.SetColumn(radioButton, 0);
            // Spanning all three rows keeps column 0 for the button alone, so the detail and
            // warning lines indent to sit under the title instead of under the selector.
            Grid.SetRowSpan(radioButton, 3);
            // The leading "!" negates IsUnavailable, so an offer that cannot be chosen shows a
            // disabled selector while its warning row explains why.
            radioButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsUnavailable") { Mode = BindingMode.OneWay });
            // TwoWay writes a click back to IsSelected, and a change to IsSelected from the view
            // model moves the check mark.
            radioButton.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
            // The button has no content of its own, so this name is what assistive technology
            // announces for it.
            radioButton.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));
            grid.Children.Add(radioButton);

            var titleText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(titleText, 0);
            Grid.SetColumn(titleText, 1);
            titleText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            titleText.Bind(TextBlock.FontFamilyProperty, titleText.GetResourceObservable("Font.Body"));
            titleText.Bind(TextBlock.FontSizeProperty, titleText.GetResourceObservable("Type.BodyStrong"));
            titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable("Brush.Ink.High"));
            grid.Children.Add(titleText);

            var factsGrid = new Grid
            {
                Margin = new Thickness(16.0, 0.0, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(factsGrid, 0);
            Grid.SetColumn(factsGrid, 2);
            // SharedSizeGroup makes this column share its width with columns of the same group in
            // the other cards. It only takes effect when an ancestor sets Grid.IsSharedSizeScope,
            // and then memory, rate and stock line up down the list.
            factsGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(0.0, GridUnitType.Auto),
                SharedSizeGroup = "CardMemory"
            });
            // Fixed 16-pixel gutters sit at indices 1 and 3, so the fact columns are 0 for memory,
            // 2 for rate and 4 for stock.
            factsGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(16.0, GridUnitType.Pixel)
            });
            factsGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(0.0, GridUnitType.Auto),
                SharedSizeGroup = "CardRate"
            });
            factsGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(16.0, GridUnitType.Pixel)
            });
            factsGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(0.0, GridUnitType.Auto),
                SharedSizeGroup = "CardStock"
            });
            grid.Children.Add(factsGrid);

            var memoryText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(memoryText, 0);
            memoryText.Bind(TextBlock.TextProperty, new Binding("MemoryText"));
            memoryText.Bind(TextBlock.FontFamilyProperty, memoryText.GetResourceObservable("Font.Mono"));
            memoryText.Bind(TextBlock.FontSizeProperty, memoryText.GetResourceObservable("Type.MonoSize"));
            memoryText.Bind(TextBlock.ForegroundProperty, memoryText.GetResourceObservable("Brush.Ink.High"));
            factsGrid.Children.Add(memoryText);

            var rateText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(rateText, 2);
            rateText.Classes.Add("cardRate");
            rateText.Bind(TextBlock.TextProperty, new Binding("RateText"));
            rateText.Bind(TextBlock.FontFamilyProperty, rateText.GetResourceObservable("Font.Mono"));
            rateText.Bind(TextBlock.FontSizeProperty, rateText.GetResourceObservable("Type.MonoSize"));
            rateText.Bind(TextBlock.ForegroundProperty, rateText.GetResourceObservable("Brush.Ink.High"));
            factsGrid.Children.Add(rateText);

            var stockText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(stockText, 4);
            stockText.Classes.Add("cardStock");
            stockText.Bind(TextBlock.TextProperty, new Binding("StockText"));
            stockText.Bind(TextBlock.FontFamilyProperty, stockText.GetResourceObservable("Font.Body"));
            stockText.Bind(TextBlock.FontSizeProperty, stockText.GetResourceObservable("Type.Body"));
            stockText.Bind(TextBlock.ForegroundProperty, stockText.GetResourceObservable("Brush.Ink.Low"));
            // This block shares cell 4 with the notice below, and their visibility bindings are
            // opposite. Exactly one of them shows, depending on IsNoneFree.
            stockText.Bind(Visual.IsVisibleProperty, new Binding("!IsNoneFree"));
            factsGrid.Children.Add(stockText);

            var noneFreeText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(noneFreeText, 4);
            noneFreeText.Classes.Add("cardStock");
            noneFreeText.Classes.Add("cardNoneFree");
            // The text is the same StockText as above. Only the extra cardNoneFree class and the
            // advice brush set the notice apart.
            noneFreeText.Bind(TextBlock.TextProperty, new Binding("StockText"));
            noneFreeText.Bind(TextBlock.FontFamilyProperty, noneFreeText.GetResourceObservable("Font.Body"));
            noneFreeText.Bind(TextBlock.FontSizeProperty, noneFreeText.GetResourceObservable("Type.Body"));
            noneFreeText.Bind(TextBlock.ForegroundProperty, noneFreeText.GetResourceObservable("Brush.Ink.Advice"));
            noneFreeText.Bind(Visual.IsVisibleProperty, new Binding("IsNoneFree"));
            factsGrid.Children.Add(noneFreeText);

            var detailText = new TextBlock
            {
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
            };
            Grid.SetRow(detailText, 1);
            Grid.SetColumn(detailText, 1);
            // Spanning columns 1 and 2 lets the detail line run under the facts block, which uses
            // the width that the title row leaves free on the right.
            Grid.SetColumnSpan(detailText, 2);
            detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detailText.Classes.Add("wizardDetail");
            // This walks up to the nearest ItemsControl and reads Theme.DetailBrush from its data
            // context. The card must therefore live inside an ItemsControl whose context exposes
            // Theme, or this binding has no source to resolve.
            detailText.Bind(TextBlock.ForegroundProperty, new Binding("DataContext.Theme.DetailBrush")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            grid.Children.Add(detailText);

            // Wrapping with a fixed 20-unit line height keeps a long unavailability reason
            // readable across several lines.
            var warningText = new TextBlock
            {
                LineHeight = 20.0,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
            };
            Grid.SetRow(warningText, 2);
            Grid.SetColumn(warningText, 1);
            Grid.SetColumnSpan(warningText, 2);
            warningText.Bind(TextBlock.TextProperty, new Binding("UnavailableReason"));
            // The same IsUnavailable flag disables the selector, so the warning is visible exactly
            // when the offer cannot be picked.
            warningText.Bind(Visual.IsVisibleProperty, new Binding("IsUnavailable"));
            warningText.Bind(TextBlock.FontFamilyProperty, warningText.GetResourceObservable("Font.Body"));
            warningText.Bind(TextBlock.FontSizeProperty, warningText.GetResourceObservable("Type.Body"));
            warningText.Bind(TextBlock.ForegroundProperty, warningText.GetResourceObservable("Brush.Signal.Warn"));
            grid.Children.Add(warningText);

            return border;
        }
    }
}
