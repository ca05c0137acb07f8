/*
 * Builds one navigation rail entry in code. A border that follows this view's IsOnActive holds a
 * button, and the button stacks a selection bar, a status dot and a row with the label and a
 * clock. Enabled state, tooltip, accessible name and label bind to the entry's inherited data
 * context. The command, its parameter, motion setting and clock come from enclosing ItemsControl
 * ancestors. The bar and clock are registered in the caller's name scope so they can be found by
 * name later.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DradeDor.Controls;

namespace DradeDor.Sections.Work.Views
{
    public partial class WorkShellView : UserControl
    {
        private Control BuildTabEntry(INameScope nameScope)
        {
            var border = new Border();
            // Source = this resolves IsOnActive on the view itself, not on the data context, so
            // every entry shows or hides together.
            border.Bind(Visual.IsVisibleProperty, new Binding("IsOnActive") { Source = this });

            var button = new Button();
            button.Classes.Add("navEntry");
            button.Classes.Add("step");
            // These bindings have no source, so they read the data context the entry inherits from
            // its item.
            button.Bind(InputElement.IsEnabledProperty, new Binding("Available"));
            button.Bind(ToolTip.TipProperty, new Binding("UnavailableHint"));
            // A disabled control shows no tooltip by default, so without this the unavailable hint
            // would never appear.
            ToolTip.SetShowOnDisabled(button, true);
            button.Bind(AutomationProperties.NameProperty, new Binding("Label"));
            button.Bind(AutomationProperties.HelpTextProperty, new Binding("UnavailableHint"));
            // The nearest ItemsControl (the tab list) has the shell as its DataContext, which holds
            // SelectCommand.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl),
                    AncestorLevel = 1
                }
            });
            // An empty binding passes the entry's own tab, so the shared command knows which was
            // clicked.
            button.Bind(Button.CommandParameterProperty, new Binding());
            border.Child = button;

            // A Panel places all children in the same cell, so the bar, dot and label row overlap,
            // and their alignments position them.
            var panel = new Panel();
            button.Content = panel;

            var badge = new EffortBar { Name = "WorkBadge" };
            // The name is registered by hand because controls created in code are not added to a
            // name scope automatically.
            nameScope.Register("WorkBadge", badge);
            SetResource(badge, Layoutable.WidthProperty, "Selection.BarThickness");
            SetResource(badge, Layoutable.HeightProperty, "Selection.BarLength");
            SetResource(badge, Layoutable.MarginProperty, "Rail.SelectionBarMargin");
            badge.HorizontalAlignment = HorizontalAlignment.Left;
            badge.VerticalAlignment = VerticalAlignment.Center;
            SetResource(badge, Border.CornerRadiusProperty, "Selection.BarRadius");
            SetResource(badge, Border.BackgroundProperty, "Brush.Accent");
            // ReducedMotion comes from the same nearest ItemsControl context that serves as the
            // command parameter.
            badge.Bind(EffortBar.ReducedMotionProperty, new Binding("DataContext.ViewModel.ReducedMotion")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl),
                    AncestorLevel = 1
                }
            });
            panel.Children.Add(badge);

            var dot = new Ellipse();
            dot.Classes.Add("navDot");
            dot.Width = 6d;
            dot.Height = 6d;
            SetResource(dot, Shape.FillProperty, "Brush.Ink.Low");
            dot.HorizontalAlignment = HorizontalAlignment.Center;
            dot.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(dot);

            var labelGrid = new Grid();
            labelGrid.Classes.Add("navLabel");
            // The star column takes the remaining width so a long label trims with an ellipsis,
            // and the Auto column fits the clock.
            labelGrid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0d, GridUnitType.Auto))
            };
            SetResource(labelGrid, Layoutable.MarginProperty, "Rail.StepLabelMargin");
            panel.Children.Add(labelGrid);

            var label = new TextBlock();
            Grid.SetColumn(label, 0);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            SetResource(label, TextBlock.FontFamilyProperty, "Font.Body");
            SetResource(label, TextBlock.FontSizeProperty, "Type.Body");
            label.VerticalAlignment = VerticalAlignment.Center;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            labelGrid.Children.Add(label);

            var clock = new TextBlock { Name = "WorkClock" };
            nameScope.Register("WorkClock", clock);
            Grid.SetColumn(clock, 1);
            // This leaves an 8-unit gap between the label and the clock.
            clock.Margin = new Thickness(8d, 0d, 0d, 0d);
            clock.Bind(TextBlock.TextProperty, new Binding("DataContext.ViewModel.LiveClock")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl),
                    AncestorLevel = 1
                }
            });
            SetResource(clock, TextBlock.FontFamilyProperty, "Font.Mono");
            SetResource(clock, TextBlock.FontSizeProperty, "Type.MonoSize");
            SetResource(clock, TextBlock.ForegroundProperty, "Brush.Ink.Low");
            clock.VerticalAlignment = VerticalAlignment.Center;
            labelGrid.Children.Add(clock);

            return border;
        }

        /// <summary>
        /// The key is looked up from this view rather than from the target, and the result is
        /// stored once as a local value, so a later change to the resource is not picked up.
        /// </summary>
        private void SetResource(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            target.SetValue(property, this.FindResource(key));
        }
    }
}
