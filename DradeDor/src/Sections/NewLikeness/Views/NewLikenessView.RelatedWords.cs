/*
 * Builds in code the controls used for the related-words screen's result chips, filter toggle,
 * three word lists and results panel. Each public Build method takes an IServiceProvider and
 * returns a new control. Shared helpers resolve static resources and scaled sizes through that
 * same provider. Because the three word-list pairs call one panel factory and one text factory,
 * they always share spacing, font and size.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using DradeDor.Controls;
using DradeDor.Themes;
using System;

namespace DradeDor.Sections.NewLikeness.Views
{
    public partial class NewLikenessView : UserControl, IDisposable
    {
        private sealed class ResultTemplates
        {
            public static object BuildResultPill(IServiceProvider serviceProvider)
            {
                var pill = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6.0
                };
                // The accessible name is bound to the item's Name, while the visible text shows
                // Contra, so assistive tools can announce something different from what is drawn.
                pill.Bind(AutomationProperties.NameProperty, new Binding("Name"));

                var word = new TextBlock();
                pill.Children.Add(word);
                word.Classes.Add("pillWord");
                word.Bind(TextBlock.TextProperty, new Binding("Contra"));
                ApplyResource(word, TextBlock.FontFamilyProperty, "Font.Body", serviceProvider);
                ApplyResource(word, TextBlock.FontSizeProperty, "Type.Body", serviceProvider);
                word.LineHeight = 20.0;
                word.VerticalAlignment = VerticalAlignment.Center;

                var count = new TextBlock();
                pill.Children.Add(count);
                count.Classes.Add("pillCount");
                // The scaled value goes through ApplyValue, so it works whether the extension
                // yields a binding or a plain number. Together with right alignment, counts
                // shorter than this minimum width sit flush against the right edge of the count
                // area.
                ApplyValue(count, Layoutable.MinWidthProperty, new TextScaledExtension("28").ProvideValue(serviceProvider));
                count.TextAlignment = TextAlignment.Right;
                count.Bind(TextBlock.TextProperty, new Binding("ResultCount"));
                ApplyResource(count, TextBlock.FontFamilyProperty, "Font.Body", serviceProvider);
                ApplyResource(count, TextBlock.FontSizeProperty, "Type.Body", serviceProvider);
                count.LineHeight = 20.0;
                count.VerticalAlignment = VerticalAlignment.Center;

                return pill;
            }

            public static object BuildFilterToggleContent(IServiceProvider serviceProvider)
            {
                var toggle = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8.0
                };
                // The toggle content gets its own name scope, so FilterToggleGlyph and
                // FilterToggleWord can be looked up inside it. Each call creates a fresh scope, so
                // repeated instances never clash over these names.
                var nameScope = new NameScope();
                NameScope.SetNameScope(toggle, nameScope);

                var glyph = new Path
                {
                    Name = "FilterToggleGlyph",
                    Width = 16.0,
                    Height = 16.0,
                    VerticalAlignment = VerticalAlignment.Center
                };
                toggle.Children.Add(glyph);
                nameScope.Register("FilterToggleGlyph", glyph);
                ApplyResource(glyph, Path.DataProperty, "Icon.Filter", serviceProvider);

                var word = new TextBlock { Name = "FilterToggleWord" };
                // The glyph's fill is bound to the word's Foreground, so the icon always takes the
                // text's colour, whatever sets that colour.
                glyph.Bind(Shape.FillProperty, new Binding("Foreground") { Source = word });
                toggle.Children.Add(word);
                nameScope.Register("FilterToggleWord", word);
                // A binding with an empty path shows the data context itself as the label, which
                // here is whatever object the toggle content is built for.
                word.Bind(TextBlock.TextProperty, new Binding());
                word.VerticalAlignment = VerticalAlignment.Center;

                return toggle;
            }

            public static object BuildFirstWordsPanel(IServiceProvider serviceProvider)
            {
                return CreateWordsPanel();
            }

            public static object BuildFirstWordTemplate(IServiceProvider serviceProvider)
            {
                return CreateWordText(serviceProvider);
            }

            public static object BuildSecondWordsPanel(IServiceProvider serviceProvider)
            {
                return CreateWordsPanel();
            }

            public static object BuildSecondWordTemplate(IServiceProvider serviceProvider)
            {
                return CreateWordText(serviceProvider);
            }

            public static object BuildThirdWordsPanel(IServiceProvider serviceProvider)
            {
                return CreateWordsPanel();
            }

            public static object BuildThirdWordTemplate(IServiceProvider serviceProvider)
            {
                return CreateWordText(serviceProvider);
            }

            public static object BuildResultsPanel(IServiceProvider serviceProvider)
            {
                // The results list uses a virtualizing panel, unlike the three plain WrapPanels
                // below, so only visible chips need realized controls.
                return new VirtualizingWrapPanel();
            }

            private static WrapPanel CreateWordsPanel()
            {
                var panel = new WrapPanel();
                // These values are set at Template priority, so local values set on the panel
                // later still override them.
                panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                panel.SetValue(WrapPanel.ItemSpacingProperty, 8.0, BindingPriority.Template);
                panel.SetValue(WrapPanel.LineSpacingProperty, 8.0, BindingPriority.Template);
                return panel;
            }

            private static TextBlock CreateWordText(IServiceProvider serviceProvider)
            {
                var text = new TextBlock();
                // Each entry shows the item's Word property. The same factory serves all three
                // lists, so they expect items with the same shape.
                text.Bind(TextBlock.TextProperty, new Binding("Word"));
                ApplyResource(text, TextBlock.FontFamilyProperty, "Font.Body", serviceProvider);
                ApplyResource(text, TextBlock.FontSizeProperty, "Type.Body", serviceProvider);
                return text;
            }

            private static void ApplyResource(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
            {
                // The resource is looked up by key at build time through the given provider. The
                // result then goes through ApplyValue, which decides whether to bind it or set it.
                ApplyValue(target, property, new StaticResourceExtension(key).ProvideValue(serviceProvider));
            }

            private static void ApplyValue(AvaloniaObject target, AvaloniaProperty property, object? value)
            {
                // A binding result is attached as a live binding. Any other value, including null,
                // is stored directly as the property's value.
                if (value is BindingBase binding)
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
}
