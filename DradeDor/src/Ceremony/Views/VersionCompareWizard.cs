/*
 * Builds one wizard step's dot, whose answered and current style classes follow its bound pair's
 * IsAnswered and IsCurrent values; the panel the dots sit in; and one side of the pair (a compare
 * cell: its picture, the chosen ring and tick, and its waiting and unavailable lines). The
 * constructor builds the page.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace DradeDor.Ceremony.Views;

/// <summary>
/// Version Compare wizard.
/// </summary>
public partial class VersionCompareWizard : UserControl
{
    enum PointerPress { None, Armed, Void }

    /// <summary>The class a side carries while a press on it is held.</summary>
    private const string PendingClass = "pending";

    private const string LeftTag = "left";
    private const string RightTag = "right";

    public VersionCompareWizard() => BuildLayout();

    private static object BuildCompareSide() => CreateCompareCellTemplate();

    private static Panel BuildPairDotsPanel() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

    private static Control BuildCompareCell()
    {
        var cell = new Panel();
        var picture = new Image { Stretch = Stretch.Uniform };
        picture.Bind(Image.SourceProperty, new Binding("ImagePath") { Converter = PicturePathConverter.Instance });
        cell.Children.Add(picture);

        cell.Children.Add(new Border { Classes = { "chosenRing" }, Opacity = 0.25 });
        var tick = new Panel { Classes = { "chosenTick" }, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8) };
        tick.Children.Add(new TextBlock { Text = "✓", FontSize = 20 });
        cell.Children.Add(tick);

        var notes = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var waiting = new TextBlock { Text = "Being made…" };
        waiting.Bind(IsVisibleProperty, new Binding("IsWaiting"));
        notes.Children.Add(waiting);
        var unavailable = new TextBlock { Text = "This picture could not be made.", TextWrapping = TextWrapping.Wrap };
        unavailable.Bind(IsVisibleProperty, new Binding("IsUnavailable"));
        notes.Children.Add(unavailable);
        var askAgain = new Button { Content = "Ask again" };
        askAgain.Bind(Button.CommandProperty, new Binding("AskAgainCommand"));
        askAgain.Bind(Button.CommandParameterProperty, new Binding());
        askAgain.Bind(IsVisibleProperty, new Binding("IsUnavailable"));
        notes.Children.Add(askAgain);
        cell.Children.Add(notes);
        return cell;
    }

    static Control BuildPair()
    {
        var dot = new Ellipse { Classes = { "pairDot" } };
        // Both bindings resolve against the dot's inherited data context, so each dot must sit
        // under an item exposing these properties.
        dot.BindClass("answered", new Binding("IsAnswered"), null);
        dot.BindClass("current", new Binding("IsCurrent"), null);
        return dot;
    }
}
