/*
 * Builds by hand the controls that the training-settings page's item templates produce: a wrapping
 * panel and three horizontal stack panels for laying out lists, a fixed-width summary card, and a
 * wrapped warning line. Each factory takes the service provider of the template being loaded and
 * returns a new control tree, so every item gets its own instances. Text and visibility come from
 * compiled bindings to the item's data, while fonts, sizes and brushes are looked up as static
 * resources by key. Every value that could be a binding goes through ApplyValue, which decides
 * whether to bind it or set it once.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using DradeDor.Themes;

namespace DradeDor.Wizard.Views;

public partial class TrainSettingsView : UserControl
{
    /// <summary>
    /// Factories take a service provider rather than a parent control because the bindings and
    /// resource lookups below resolve against the template's context.
    /// </summary>
    private static class Templates
    {
        public static object CreateWrapItemsPanel(IServiceProvider serviceProvider)
        {
            return new WrapPanel();
        }

        /// <summary>
        /// Returns a vertical stack of four text lines (title, details, figure, note) spaced 8
        /// units apart.
        /// </summary>
        public static object CreateSummaryCard(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel { Spacing = 8d };
            // The width comes from the theme's TextScaledExtension for the key "224", not from a
            // constant. It goes through ApplyValue, so it is bound if the extension yields a
            // binding or observable and set once otherwise. MinHeight keeps short cards at least
            // 120 units tall.
            ApplyValue(panel, Layoutable.WidthProperty, new TextScaledExtension("224").ProvideValue(serviceProvider));
            panel.MinHeight = 120d;

            var title = new TextBlock();
            panel.Children.Add(title);
            // The title binds to one property of the item; brush and sizes come from resources,
            // weight is fixed here.
            title.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider,
                new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.wwu(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)));
            ApplyResource(title, TextBlock.FontFamilyProperty, "Font.Body", serviceProvider);
            ApplyResource(title, TextBlock.FontSizeProperty, "Type.BodyLarge", serviceProvider);
            title.FontWeight = FontWeight.SemiBold;
            ApplyResource(title, TextBlock.ForegroundProperty, "Brush.Ink.High", serviceProvider);

            var details = new TextBlock();
            panel.Children.Add(details);
            // Details wrap inside the card's width, and their fixed 20-unit line height keeps line
            // spacing the same whatever the text.
            details.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider,
                new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.wws(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)));
            ApplyResource(details, TextBlock.FontFamilyProperty, "Font.Body", serviceProvider);
            ApplyResource(details, TextBlock.FontSizeProperty, "Type.Body", serviceProvider);
            details.LineHeight = 20d;
            details.TextWrapping = TextWrapping.Wrap;
            ApplyResource(details, TextBlock.ForegroundProperty, "Brush.Ink.Low", serviceProvider);

            var figure = new TextBlock();
            panel.Children.Add(figure);
            figure.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider,
                new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.zex(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)));
            // Only the font size is set directly; the figure class lets styles that match it set
            // the rest of its look.
            figure.Classes.Add("figure");
            ApplyResource(figure, TextBlock.FontSizeProperty, "Type.Caption", serviceProvider);

            var note = new TextBlock();
            panel.Children.Add(note);
            // The note's text is read two steps deep, through the same first property that the
            // visibility binding below uses.
            note.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider,
                new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.zfa(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.ymd(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)));
            // Not negates the end of the whole path, so the note shows only while that nested
            // value is false; the text binding above still updates while it is hidden.
            note.Bind(Visual.IsVisibleProperty, CreateBinding(serviceProvider,
                new CompiledBindingPathBuilder()
                    .Not()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.zfa(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.ymg(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)));
            ApplyResource(note, TextBlock.FontFamilyProperty, "Font.Body", serviceProvider);
            ApplyResource(note, TextBlock.FontSizeProperty, "Type.Caption", serviceProvider);
            note.LineHeight = 18d;
            note.TextWrapping = TextWrapping.Wrap;
            ApplyResource(note, TextBlock.ForegroundProperty, "Brush.Ink.Low", serviceProvider);

            return panel;
        }

        public static object CreateWarningText(IServiceProvider serviceProvider)
        {
            var warning = new TextBlock();
            // A compiled binding with no path binds to the data context itself, so the item must
            // be the warning text.
            warning.Bind(TextBlock.TextProperty, new CompiledBindingExtension().ProvideValue(serviceProvider));
            ApplyResource(warning, TextBlock.FontFamilyProperty, "Font.Body", serviceProvider);
            ApplyResource(warning, TextBlock.FontSizeProperty, "Type.Body", serviceProvider);
            warning.LineHeight = 22d;
            warning.TextWrapping = TextWrapping.Wrap;
            warning.Margin = new Thickness(0d, 4d, 0d, 0d);
            ApplyResource(warning, TextBlock.ForegroundProperty, "Brush.Signal.Warn", serviceProvider);
            return warning;
        }

        public static object CreateHorizontalItemsPanel1(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Template priority lets a local value on the panel override these defaults.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 0d, BindingPriority.Template);
            return panel;
        }

        public static object CreateHorizontalItemsPanel2(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 0d, BindingPriority.Template);
            return panel;
        }

        public static object CreateHorizontalItemsPanel3(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 0d, BindingPriority.Template);
            return panel;
        }

        /// <summary>
        /// Builds the path first; the extension then resolves it against the template's data type
        /// through the service provider.
        /// </summary>
        private static CompiledBinding CreateBinding(IServiceProvider serviceProvider, CompiledBindingPathBuilder pathBuilder)
        {
            return new CompiledBindingExtension(pathBuilder.Build()).ProvideValue(serviceProvider);
        }

        /// <summary>
        /// Resource values may arrive as a plain value or as something to bind; ApplyValue handles
        /// both.
        /// </summary>
        private static void ApplyResource(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            ApplyValue(target, property, new StaticResourceExtension(key).ProvideValue(serviceProvider));
        }

        private static void ApplyValue(AvaloniaObject target, AvaloniaProperty property, object value)
        {
            // A binding is checked before an observable, and only a value that is neither is set
            // directly.
            switch (value)
            {
                case IBinding binding:
                    target.Bind(property, binding);
                    break;
                case IObservable<object> observable:
                    target.Bind(property, observable);
                    break;
                default:
                    target.SetValue(property, value);
                    break;
            }
        }
    }
}
