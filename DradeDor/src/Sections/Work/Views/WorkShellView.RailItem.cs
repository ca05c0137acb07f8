/*
 * Builds each entry of the work rail in code as a button whose look and behaviour come only from
 * bindings to the entry's data context and from resource lookups. RailItemTemplate calls
 * BuildRailItem once per entry. BuildRailItem stacks an accent bar, an EffortBar badge and an
 * icon/label/status row in one Panel, so they overlap. A click runs the host view model's
 * SelectItemCommand with the entry as its parameter. BindResource ties every size, brush and font
 * to a resource key.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using DradeDor.Controls;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu.Views;
using Path = Avalonia.Controls.Shapes.Path;

namespace DradeDor.Sections.Work.Views;

/// <summary>
/// Hosts the WORK group: an icon rail with per-feature sub-pages in a content pane. Each rail
/// item is a <c>Button</c> whose content is a selection bar, a work badge, an icon, a label
/// and a secondary status text.
/// </summary>
public partial class WorkShellView : UserControl
{
    /// <summary>Template for one rail item.</summary>
    internal static readonly FuncDataTemplate<object> RailItemTemplate = new((_, scope) => BuildRailItem(scope));

    /// <summary>
    /// The scope is the name scope of the generated item, so registering the badge in it lets the
    /// badge be found by the name ItemWorkBadge inside that item.
    /// </summary>
    private static Button BuildRailItem(INameScope scope)
    {
        var item = new Button();
        item.Classes.Add("navEntry");
        item.Classes.Add("groupItem");
        // The selected and shut classes are added or removed as IsSelected and IsShut change, so
        // styles that match navEntry can restyle the entry for each state.
        item.BindClass("selected", new Binding("IsSelected"), null);
        item.BindClass("shut", new Binding("IsInert"), null);
        item.Bind(ToolTip.TipProperty, new Binding("PointerTip"));
        // The tooltip still shows while the button is disabled.
        ToolTip.SetShowOnDisabled(item, true);
        KeyboardTip.SetRaisesOnFocus(item, true);
        item.Bind(AutomationProperties.NameProperty, new Binding("SpokenName"));
        item.Bind(AutomationProperties.HelpTextProperty, new Binding("Reason"));
        item.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        // The command lives on the shell's view model, not on the entry, so the binding climbs to
        // the nearest UserControl ancestor and reads SelectItemCommand from its DataContext.
        item.Bind(Button.CommandProperty, new Binding("DataContext.SelectItemCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // An empty binding passes the entry's own DataContext, which tells the command which entry
        // was clicked.
        item.Bind(Button.CommandParameterProperty, new Binding());

        // A Panel puts all its children in the same cell, so the bar and badge lie over the left
        // edge of the row.
        var content = new Panel();
        item.Content = content;

        var selectionBar = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        content.Children.Add(selectionBar);
        BindResource(selectionBar, Layoutable.WidthProperty, "Selection.BarThickness");
        BindResource(selectionBar, Layoutable.HeightProperty, "Selection.BarLength");
        BindResource(selectionBar, Layoutable.MarginProperty, "Rail.SelectionBarMargin");
        BindResource(selectionBar, Border.CornerRadiusProperty, "Selection.BarRadius");
        BindResource(selectionBar, Border.BackgroundProperty, "Brush.Accent");
        selectionBar.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

        // The badge takes the same size, margin, radius and brush keys as the selection bar, so it
        // sits exactly where the bar does.
        var workBadge = new EffortBar
        {
            Name = "ItemWorkBadge",
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        content.Children.Add(workBadge);
        scope.Register("ItemWorkBadge", workBadge);
        BindResource(workBadge, Layoutable.WidthProperty, "Selection.BarThickness");
        BindResource(workBadge, Layoutable.HeightProperty, "Selection.BarLength");
        BindResource(workBadge, Layoutable.MarginProperty, "Rail.SelectionBarMargin");
        BindResource(workBadge, Border.CornerRadiusProperty, "Selection.BarRadius");
        BindResource(workBadge, Border.BackgroundProperty, "Brush.Accent");
        workBadge.Bind(Visual.IsVisibleProperty, new Binding("ShowsWorkBadge"));
        // If Work or Work.Current is null, the fallback leaves reduced motion off instead of
        // leaving the property unset.
        workBadge.Bind(EffortBar.ReducedMotionProperty, new Binding("Group.Work.ReducedMotion") { FallbackValue = false });

        // Icon and status size to their content, and the label takes the remaining width between
        // them.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Classes.Add("itemContent");
        content.Children.Add(row);
        BindResource(row, Grid.ColumnSpacingProperty, "Space.3");

        var icon = new Path { Stretch = Stretch.None };
        icon.Classes.Add("navIcon");
        Grid.SetColumn(icon, 0);
        row.Children.Add(icon);
        BindResource(icon, Layoutable.WidthProperty, "Icon.Size.Rail");
        BindResource(icon, Layoutable.HeightProperty, "Icon.Size.Rail");
        // NavIconConverter turns the Icon value into path data, and Stretch.None keeps that
        // geometry at its natural scale within the fixed icon box.
        icon.Bind(Path.DataProperty, new Binding("IconId") { Converter = NavIconConverter.Instance });

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        label.Classes.Add("navLabel");
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding("Title"));
        BindResource(label, TextBlock.FontFamilyProperty, "Font.Body");
        BindResource(label, TextBlock.FontSizeProperty, "Type.Body");

        var status = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        status.Classes.Add("navLabel");
        Grid.SetColumn(status, 2);
        row.Children.Add(status);
        // If the Work.Current.Elapsed path cannot be resolved, the fallback leaves the text empty.
        // The text only shows while HasActiveWork is true.
        status.Bind(TextBlock.TextProperty, new Binding("Group.Work.Active.Title") { FallbackValue = null });
        status.Bind(Visual.IsVisibleProperty, new Binding("ShowsWorkBadge"));
        BindResource(status, TextBlock.FontFamilyProperty, "Font.Mono");
        BindResource(status, TextBlock.FontSizeProperty, "Type.MonoSize");
        BindResource(status, TextBlock.ForegroundProperty, "Brush.Ink.Low");

        return item;
    }

    /// <summary>
    /// The resource observable pushes a new value whenever the key resolves to something different,
    /// for example after a theme change, so bound values never go stale.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));
}
