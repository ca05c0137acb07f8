/*
 * Builds in code the visual parts of a picture-stepping screen: a theme and template for small
 * round dot buttons, an items panel that stacks notice bars 8 units apart, a data template that
 * binds each notice bar to its item, and an items panel that lays out picture frames. The dot
 * theme swaps the default focus adorner for two rings drawn inside the button's template. It also
 * drives hover, press and focus feedback by naming template parts, so the styles depend on the
 * names the template registers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using DradeDor.Controls;

namespace DradeDor.Ceremony.Passage.Views;

public partial class PassageView : UserControl
{
    /// <summary>
    /// Loads this view's XAML into the given instance.
    /// </summary>
    private static void InitializeComponent(PassageView a) =>
        AvaloniaXamlLoader.Load(a);

    /// <summary>
    /// Returns null when there is no running application, the key is missing, or the resource is
    /// not a brush, so any setter or shape using it gets a null brush.
    /// </summary>
    private static IBrush? FindBrush(string key) =>
        Application.Current?.FindResource(key) as IBrush;

    /// <summary>
    /// The brushes in these setters are looked up once, when the theme is created, not tracked
    /// afterwards; every button gets a fresh template tree from CreateDotButtonTemplate.
    /// </summary>
    private static ControlTheme CreateDotButtonTheme()
    {
        var theme = new ControlTheme(typeof(Button))
        {
            Setters =
            {
                new Setter(Control.FocusAdornerProperty, null),
                new Setter(Layoutable.WidthProperty, 23d),
                new Setter(Layoutable.HeightProperty, 23d),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<Button>((_, scope) => CreateDotButtonTemplate(scope))),
            },
            Children =
            {
                new Style(x => x.Nesting().Class(":focus-visible").Template().OfType<Ellipse>().Name("FocusRing"))
                {
                    // These nested styles find parts by the names registered in
                    // CreateDotButtonTemplate; renaming a part there silently stops its style from
                    // applying.
                    Setters = { new Setter(Visual.IsVisibleProperty, true) },
                },
                new Style(x => x.Nesting().Class(":focus-visible").Template().OfType<Ellipse>().Name("FocusRingInner"))
                {
                    Setters = { new Setter(Visual.IsVisibleProperty, true) },
                },
                new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Ellipse>().Name("PART_Dot"))
                {
                    Setters = { new Setter(Shape.FillProperty, FindBrush("Brush.Ink.Low")) },
                },
                new Style(x => x.Nesting().Class(":pressed").Template().OfType<Ellipse>().Name("PART_Dot"))
                {
                    Setters = { new Setter(Shape.FillProperty, FindBrush("Brush.Ink.Low")) },
                },
            },
        };
        return theme;
    }

    /// <summary>
    /// The four ellipses sit centred in the 23-unit button, and later children draw on top, giving
    /// layers of 23 and 19 rings, a 15 halo and an 11 dot.
    /// </summary>
    private static Control CreateDotButtonTemplate(INameScope scope)
    {
        // A transparent rather than null background makes the whole square respond to the pointer,
        // not only the painted ellipses.
        var panel = new Panel
        {
            Background = new ImmutableSolidColorBrush(Colors.Transparent),
        };
        panel.Children.Add(new Ellipse
        {
            Name = "FocusRing",
            Width = 23d,
            Height = 23d,
            StrokeThickness = 2d,
            Stroke = FindBrush("Brush.Focus.Outer"),
            IsVisible = false,
        }.RegisterInNameScope(scope));
        panel.Children.Add(new Ellipse
        {
            Name = "FocusRingInner",
            Width = 19d,
            Height = 19d,
            StrokeThickness = 1d,
            Stroke = FindBrush("Brush.Focus.Inner"),
            IsVisible = false,
        }.RegisterInNameScope(scope));
        panel.Children.Add(new Ellipse
        {
            Name = "PART_Halo",
            Width = 15d,
            Height = 15d,
            Fill = FindBrush("Brush.Ground"),
        }.RegisterInNameScope(scope));
        panel.Children.Add(new Ellipse
        {
            Name = "PART_Dot",
            Width = 11d,
            Height = 11d,
            Fill = FindBrush("Brush.Ink.High"),
        }.RegisterInNameScope(scope));
        return panel;
    }

    /// <summary>
    /// Used as an items panel, so every notice bar is stacked vertically with 8 units between
    /// neighbours.
    /// </summary>
    private static ITemplate<Panel?> CreateMessagesPanel() =>
        new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 8d });

    private static IDataTemplate CreateMessageBarTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            // The binding paths resolve against each bar's data context, the item, so any item
            // exposing these property names works.
            var bar = new MessageBar();
            bar.Bind(MessageBar.SeverityProperty, new Binding("Severity"));
            bar.Bind(MessageBar.TitleProperty, new Binding("Title"));
            bar.Bind(MessageBar.MessageProperty, new Binding("Message"));
            bar.Bind(MessageBar.ActionLabelProperty, new Binding("ActionLabel"));
            bar.Bind(MessageBar.ActionCommandProperty, new Binding("ActionCommand"));
            return bar;
        });

    /// <summary>
    /// Supplies the layout panel for picture frame items.
    /// </summary>
    private static ITemplate<Panel?> CreatePictureFramesPanel() =>
        new FuncTemplate<Panel?>(() => new PictureFramesPanel());
}
