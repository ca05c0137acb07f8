/*
 * Builds the window-picker list in code: Build_7 makes the horizontal panel that holds the items,
 * and Build_8 makes one item, a clipped 96x54 preview above a monospace title, bound to the item's
 * Thumbnail and Title. Build_8 looks up the frame's brush and corner radius through
 * SetStaticResource, using the service provider it is given.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace DradeDor.Sections.NewLikeness.WindowRecording.Views;

public sealed partial class WindowRecordingView : UserControl
{
    private partial class XamlClosure_36
    {
        public static object Build_7(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Template priority lets a value set directly on the panel still override these
            // defaults.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
            return panel;
        }

        public static object Build_8(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel { Spacing = 4d };

            var frame = new Border
            {
                Width = 96d,
                Height = 54d,
            };
            panel.Children.Add(frame);
            SetStaticResource(frame, Border.BackgroundProperty, "Brush.Surface.Sunken", serviceProvider);
            SetStaticResource(frame, Border.CornerRadiusProperty, "Corner.Control", serviceProvider);
            frame.ClipToBounds = true;

            var thumbnail = new Image();
            frame.Child = thumbnail;
            thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
            // UniformToFill covers the whole frame and crops any overflow, and the clip set above
            // keeps the cropped edges hidden.
            thumbnail.Stretch = Stretch.UniformToFill;

            var title = new TextBlock();
            panel.Children.Add(title);
            title.Classes.Add("mono");
            title.Bind(TextBlock.TextProperty, new Binding("Title"));

            return panel;
        }

        private static void SetStaticResource(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            var value = new StaticResourceExtension(key).ProvideValue(serviceProvider);
            // A resource that resolves to a binding is attached with Bind so it keeps tracking its
            // source, while any other value is set once.
            if (value is IBinding binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }
    }
}
