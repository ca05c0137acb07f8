/*
 * Builds, in code rather than markup, the controls for two kinds of list rows: a horizontal
 * name/value pair, and a radio option with a hint. Each visual property either binds by name to a
 * member of the row's data context or follows a theme resource through BindResource. Rows
 * therefore pick up data and theme changes without being rebuilt.
 */
#pragma warning disable 1591

namespace DradeDor.Sections.CloudGpu.Views
{
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Layout;

    public partial class CloudGpuStatusView : UserControl
    {
        private static Control BuildStatusRow()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
            };
            // The accessible name comes from its own bound member, not from the visible label or
            // value text.
            panel.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

            var label = new TextBlock();
            panel.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            BindResource(label, TextBlock.FontFamilyProperty, "Font.Body");
            BindResource(label, TextBlock.FontSizeProperty, "Type.Body");
            BindResource(label, TextBlock.ForegroundProperty, "Brush.Ink.High");
            label.VerticalAlignment = VerticalAlignment.Center;

            var value = new TextBlock();
            panel.Children.Add(value);
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            BindResource(value, TextBlock.FontFamilyProperty, "Font.Body");
            BindResource(value, TextBlock.FontSizeProperty, "Type.Body");
            // Same font as the label but the low-emphasis ink, so the value reads as secondary.
            BindResource(value, TextBlock.ForegroundProperty, "Brush.Ink.Low");
            value.VerticalAlignment = VerticalAlignment.Center;

            return panel;
        }

        private static Control BuildWarmWindowOption()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Margin = new Thickness(0, 0, 16, 2),
            };

            var option = new RadioButton();
            panel.Children.Add(option);
            // A shared group name makes every option built here mutually exclusive, even when they
            // sit in separate panels.
            option.GroupName = "WarmWindow";
            // TwoWay writes a click back to IsSelected. One-way would leave the item unaware of
            // the user's choice.
            option.Bind(RadioButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
            option.Bind(ContentControl.ContentProperty, new Binding("Label"));

            var hint = new TextBlock();
            panel.Children.Add(hint);
            hint.Classes.Add("rowLine");
            hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
            // Hidden controls take no layout space, so an option without a hint takes no extra
            // width.
            hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
            hint.VerticalAlignment = VerticalAlignment.Center;
            BindResource(hint, TextBlock.ForegroundProperty, "Brush.Ink.Low");

            return panel;
        }

        private static void BindResource(Control control, AvaloniaProperty property, string key)
        {
            // The resource observable emits again whenever the key's value changes, such as on a
            // theme switch, so the property keeps following it.
            control.Bind(property, control.GetResourceObservable(key));
        }
    }
}
