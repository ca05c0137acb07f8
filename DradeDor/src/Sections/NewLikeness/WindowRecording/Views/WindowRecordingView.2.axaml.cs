/*
 * Builds the row panels for the window-recording view in code, with each static Build method
 * returning a new horizontal StackPanel with 8-unit spacing. Build_2 fills its panel with a
 * chevron, a link button and a caption label, all bound to the row's data context. Build_1 and
 * Build_3 return the panel empty.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace DradeDor.Sections.NewLikeness.WindowRecording.Views;

public sealed partial class WindowRecordingView : UserControl
{
    private partial class XamlClosure_36
    {
        public static object Build_1(IServiceProvider serviceProvider)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8d
            };
        }

        /// <summary>
        /// Children are added in this order (chevron, link, label), so that is their left-to-right
        /// order.
        /// </summary>
        public static object Build_2(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8d
            };

            var chevron = new Avalonia.Controls.Shapes.Path
            {
                Width = 12d,
                Height = 12d,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Data = Geometry.Parse("M4.5,3 L7.5,6 L4.5,9"),
                StrokeThickness = 1.2
            };
            panel.Children.Add(chevron);
            chevron.Bind(Visual.IsVisibleProperty, new Binding("InkChevronVisible"));
            // A resource observable re-applies the brush whenever the resource changes, which a
            // single lookup would not.
            chevron.Bind(Shape.StrokeProperty, chevron.GetResourceObservable("Brush.Ink.Faint"));

            var link = new Button();
            panel.Children.Add(link);
            link.Classes.Add("link");
            // The link and the label both show Value, and the HasMoreWindows and IsTextVisible
            // bindings decide which of them is visible.
            link.Bind(ContentControl.ContentProperty, new Binding("Value"));
            link.Bind(Button.CommandProperty, new Binding("WindowSelectCommand"));
            link.Bind(TemplatedControl.FontSizeProperty, link.GetResourceObservable("Type.Caption"));
            link.Bind(Visual.IsVisibleProperty, new Binding("HasMoreWindows"));

            var label = new TextBlock();
            panel.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Value"));
            label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("Type.Caption"));
            label.LineHeight = 16d;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Bind(Visual.IsVisibleProperty, new Binding("IsTextVisible"));
            // Weight and foreground both convert the same IsCurrent value, so they always change
            // together.
            label.Bind(TextBlock.FontWeightProperty, new Binding("IsCurrent") { Converter = WindowRecordingConverters.CurrentWeight });
            label.Bind(TextBlock.ForegroundProperty, new Binding("IsCurrent") { Converter = WindowRecordingConverters.CurrentInk });

            return panel;
        }

        public static object Build_3(IServiceProvider serviceProvider)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8d
            };
        }
    }
}
