/*
 * Three static builders each return a new control tree for the overlay's lists, and none of them
 * uses the IServiceProvider it is given. Build_14 and Build_16 return empty panels that the list
 * fills with items, one a single row and one that wraps. They set their values at Template
 * priority, so a local value set on the panel takes precedence. Build_15 builds one entry whose
 * parts bind to that entry's data and to its containing ListBoxItem.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
namespace DradeDor.Controls;
/// <summary>
/// 画像ビューア本体。
/// </summary>
public partial class ImageViewerOverlay : UserControl, IDisposable
{
    private partial class XamlClosure_9 {
        public static object Build_14(IServiceProvider service) {
            StackPanel panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);
            return panel;
        }

        public static object Build_15(IServiceProvider service) {
            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6d
            };

            // The geometry is parsed again on every call, so each entry gets its own tick shape.
            Path tick = new Path
            {
                Width = 12d,
                Height = 12d,
                Data = Geometry.Parse("M 1.5,6.5 L 4.8,9.5 L 10.5,2.5"),
                StrokeThickness = 1.6d,
                VerticalAlignment = VerticalAlignment.Center
            };
            tick.Classes.Add("tick");
            // The binding walks up the tree to the nearest ListBoxItem, so the tick shows only
            // while that item is selected.
            tick.Bind(Visual.IsVisibleProperty, new Binding("IsSelected")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ListBoxItem)
                }
            });
            row.Children.Add(tick);

            TextBlock label = new TextBlock();
            // Label and IsAdvised are read from the entry's own data context, not from the
            // ListBoxItem.
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(label);

            Ellipse advised = new Ellipse
            {
                Width = 8d,
                Height = 8d,
                VerticalAlignment = VerticalAlignment.Center
            };
            advised.Classes.Add("advised");
            advised.Bind(Visual.IsVisibleProperty, new Binding("IsAdvised"));
            row.Children.Add(advised);

            return row;
        }

        public static object Build_16(IServiceProvider service) {
            WrapPanel panel = new WrapPanel();
            panel.SetValue(WrapPanel.ItemSpacingProperty, 6d, BindingPriority.Template);
            panel.SetValue(WrapPanel.LineSpacingProperty, 6d, BindingPriority.Template);
            return panel;
        }
    }
}
