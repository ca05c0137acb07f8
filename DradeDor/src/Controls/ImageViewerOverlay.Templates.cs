/*
 * Builds in code the overlay's two display templates: a framing-shape option and a one-line label.
 * Each reads its values through bindings from the data context it is given.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace DradeDor.Controls;

public partial class ImageViewerOverlay : UserControl, IDisposable
{
    // ----- Templates -----

    private static class Templates
    {
        /// <summary>Framing shape option: the figure above its caption.</summary>
        public static Control BuildShapeOption()
        {
            // The fixed width gives every option the same footprint, and the centred figure and
            // caption share one vertical axis within it.
            var panel = new StackPanel
            {
                Width = 86,
                Spacing = 4,
            };

            var figure = new FramingFigure();
            panel.Children.Add(figure);
            figure.Bind(FramingFigure.ShapeProperty, new Binding("Shape"));
            figure.HorizontalAlignment = HorizontalAlignment.Center;
            figure.UseLayoutRounding = true;

            var caption = new TextBlock();
            panel.Children.Add(caption);
            caption.Classes.Add("framing");
            caption.Bind(TextBlock.TextProperty, new Binding("Text"));
            // The font size tracks the "Type.Caption" resource through an observable, so it
            // changes whenever that resource's value changes.
            caption.Bind(TextBlock.FontSizeProperty, caption.GetResourceObservable("Type.Caption"));
            caption.LineHeight = 16;
            caption.TextAlignment = TextAlignment.Center;

            return panel;
        }

        /// <summary>Single line of bound text.</summary>
        public static Control BuildText()
        {
            var text = new TextBlock();
            // Shows whatever Text the data context supplies.
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            return text;
        }
    }
}
