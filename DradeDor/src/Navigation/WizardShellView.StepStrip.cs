/*
 * Builds the wizard's step strip in code and hands the keyboard to the window a step opens.
 * BuildStepsPanel gives the row, and BuildStep builds one step whose parts bind to the step item's
 * IsFirst, IsDone, IsCurrent, Number, Title and AccessibleName. The step's button reaches up to
 * the shell's DataContext for GoToStepCommand. Sizes pass through SetScaled so the badge follows
 * the text scale. FocusOpenedStep tries to place the focus at once, and otherwise retries on each
 * layout pass of the opened step's host until it succeeds or should stop.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DradeDor.Themes;

namespace DradeDor.Navigation;

/// <summary>
/// The wizard strip: a row of numbered steps joined by a short rule. Each step is a
/// button showing its number, or a check mark once it is done, with the step's name
/// beside it. Pressing a step runs the view model's step command.
/// </summary>
public partial class WizardShellView : UserControl
{
    /// <summary>
    /// Whether an element would take the keyboard when offered it: focusable, visible,
    /// enabled, a tab stop, and not carrying the NotOpeningStop class.
    /// </summary>
    private static readonly Func<InputElement, bool> TakesFocus = element =>
        element.Focusable
        && element.IsEffectivelyVisible
        && element.IsEffectivelyEnabled
        && KeyboardNavigation.GetIsTabStop(element)
        && !element.Classes.Contains(NotOpeningStop);

    /// <summary>
    /// Hands the keyboard to the window a step opened. If that window cannot take it yet,
    /// waits on its host's layout passes until it can, and gives up once the window is
    /// gone or something other than the held element has taken the focus.
    /// </summary>
    private void FocusOpenedStep(int landing, NavigationMethod how, IInputElement? held)
    {
        // There is nothing to do when no step window is open for landing, or when Place succeeds
        // on the first try; only a failed first try leads to waiting.
        if (OpenStep(landing) is not { } opened || Place(opened.Item2, how))
            return;

        // The handler below unsubscribes from this first host, so it is captured once rather than
        // read from each later OpenStep result.
        var host = opened.Item2;

        void OnLayoutUpdated(object? sender, EventArgs e)
        {
            if (OpenStep(landing) is { } current)
            {
                var focused = current.Item1.FocusManager?.GetFocusedElement();
                // Retries only while the focus is empty or still on the element held before
                // navigating, so focus that moved elsewhere is not taken back. A failed Place
                // returns here and waits for the next layout pass.
                if ((focused is null || focused == held) && !Place(current.Item2, how))
                    return;
            }

            // Reached when the window is gone, the focus went elsewhere, or Place succeeded;
            // removing the handler stops the retries from running on every later layout.
            host.LayoutUpdated -= OnLayoutUpdated;
        }

        host.LayoutUpdated += OnLayoutUpdated;
    }

    /// <summary>
    /// Lays the steps out in one row.
    /// </summary>
    private static Control BuildStepsPanel() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
    };

    /// <summary>
    /// One step: the rule leading to it (hidden on the first step) and its button, which
    /// holds the ring with the number or the check mark, and the step's name.
    /// </summary>
    private static Control BuildStep(IServiceProvider services)
    {
        var rule = new Border
        {
            Width = 16,
            Height = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        rule.Bind(Border.BackgroundProperty, rule.GetResourceObservable("Brush.Divider"));
        // The rule joins a step to the one before it, so the first step shows none.
        rule.Bind(IsVisibleProperty, new Binding("!IsFirst"));

        var ring = new Ellipse();
        ring.Classes.Add("ring");

        var check = new Avalonia.Controls.Shapes.Path
        {
            Stretch = Stretch.Uniform,
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Data = Geometry.Parse("M2,6 L5,9 L10,2"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        SetScaled(check, WidthProperty, "10", services);
        SetScaled(check, HeightProperty, "10", services);
        check.Bind(Shape.StrokeProperty, check.GetResourceObservable("Brush.Accent"));
        // The check binds to IsDone and the number to its negation, so exactly one of them shows
        // in the badge.
        check.Bind(IsVisibleProperty, new Binding("IsDone"));

        var number = new TextBlock
        {
            LineHeight = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        number.Classes.Add("number");
        number.Bind(TextBlock.TextProperty, new Binding("Number"));
        number.Bind(TextBlock.FontFamilyProperty, number.GetResourceObservable("Font.Body"));
        number.Bind(TextBlock.FontSizeProperty, number.GetResourceObservable("Type.Caption"));
        number.Bind(IsVisibleProperty, new Binding("!IsDone"));
        // Raw keeps the number out of the accessibility tree; the button's AccessibleName
        // describes the step instead.
        AutomationProperties.SetAccessibilityView(number, AccessibilityView.Raw);

        // A Panel places all its children in the same cell, so the ring sits behind whichever of
        // the check or the number is visible.
        var badge = new Panel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { ring, check, number },
        };
        SetScaled(badge, WidthProperty, "20", services);
        SetScaled(badge, HeightProperty, "20", services);

        var word = new TextBlock
        {
            LineHeight = 20,
            VerticalAlignment = VerticalAlignment.Center,
        };
        word.Classes.Add("word");
        word.Bind(TextBlock.TextProperty, new Binding("Title"));
        word.Bind(TextBlock.FontFamilyProperty, word.GetResourceObservable("Font.Body"));
        word.Bind(TextBlock.FontSizeProperty, word.GetResourceObservable("Type.Body"));
        // The title is kept out of the accessibility tree like the number, leaving AccessibleName
        // as the step's only spoken label.
        AutomationProperties.SetAccessibilityView(word, AccessibilityView.Raw);

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { badge, word },
        };
        // The current and done classes let styles mark the active step and the finished steps.
        content.BindClass("current", new Binding("IsCurrent"), null);
        content.BindClass("done", new Binding("IsDone"), null);

        var entry = new Button { Content = content };
        entry.Classes.Add("stepEntry");
        // The step's DataContext is its own item, so the command is looked up on the enclosing
        // WizardShellView's DataContext.
        entry.Bind(Button.CommandProperty, new Binding("DataContext.GoBackToCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(WizardShellView),
            },
        });
        // An empty binding passes the step item itself, which tells GoToStepCommand which step was
        // pressed.
        entry.Bind(Button.CommandParameterProperty, new Binding());
        entry.Bind(AutomationProperties.NameProperty, new Binding("SpokenName"));

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { rule, entry },
        };
    }

    /// <summary>
    /// Sets a size scaled with the text size, binding it when the scale yields a binding.
    /// </summary>
    private static void SetScaled(AvaloniaObject target, AvaloniaProperty property, string size, IServiceProvider services)
    {
        // The extension yields either a binding or a plain value. A binding keeps the size live,
        // so the badge's 20 follows later scale changes, while a plain value is set once.
        var value = new TextScaledExtension(size).ProvideValue(services);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
