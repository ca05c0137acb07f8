/*
 * Builds the shared wizard frame's control tree from its markup and can assemble one notice card
 * in code, styled from theme resources. The card is bound to whatever notice object becomes its
 * data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace DradeDor.Navigation;

/// <summary>
/// Code-behind for the shared wizard frame in <c>WizardShellView.xaml</c> —
/// the back/forward navbar, the recommendation + footer picker, and the
/// transient-notice region.
/// </summary>
public partial class WizardShellView : UserControl
{
    public WizardShellView()
    {
        // Loads the markup-declared tree. The TryFindResource lookups below search this control
        // and its ancestors.
        InitializeComponent();
    }

    /// <summary>
    /// One transient notice: a surface card whose text takes the
    /// <c>warn</c> / <c>error</c> classes from the notice it shows.
    /// </summary>
    private Control BuildNotice()
    {
        var card = new Border();
        // Each theme lookup is optional. A missing key keeps the Border's default, and a brush of
        // the wrong type sets null. A corner radius or font size of the wrong type is skipped.
        if (this.TryFindResource("Brush.Surface", out var surface))
        {
            card.Background = surface as IBrush;
        }

        if (this.TryFindResource("Brush.Divider", out var divider))
        {
            card.BorderBrush = divider as IBrush;
        }

        card.BorderThickness = new Thickness(1);
        if (this.TryFindResource("Corner.Surface", out var corner) && corner is CornerRadius radius)
        {
            card.CornerRadius = radius;
        }

        card.Padding = new Thickness(12, 8, 12, 8);
        card.Margin = new Thickness(0, 0, 0, 4);

        var text = new TextBlock();
        card.Child = text;
        text.Classes.Add("toast");
        // The classes follow the data context's IsWarning and IsError flags, so one card restyles
        // when its notice changes severity. The base "toast" class always stays.
        text.BindClass("warn", new Binding("IsWarning"), null);
        text.BindClass("error", new Binding("IsError"), null);
        if (this.TryFindResource("Type.Body", out var bodySize) && bodySize is double size)
        {
            text.FontSize = size;
        }

        text.LineHeight = 20;
        text.Bind(TextBlock.TextProperty, new Binding("Text"));

        return card;
    }
}
