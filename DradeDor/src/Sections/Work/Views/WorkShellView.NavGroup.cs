/*
 * Builds one side-rail group in code: a header button over two entry lists, with every part bound
 * to the group's data context. Sizes, fonts, brushes, icons and item templates come from resources
 * looked up through this view. BuildNavGroup creates the controls top to bottom and registers the
 * name and state text blocks in a name scope set on the group's root. ApplyResource copies a
 * resource onto a property only when its key is found. The header's command comes from the
 * enclosing UserControl's data context, and the group itself is passed as the parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DradeDor.Controls;

using Path = Avalonia.Controls.Shapes.Path;

namespace DradeDor.Sections.Work.Views;

/// <summary>
/// Avalonia view bound to <see cref="WorkShellViewModel"/>.
/// </summary>
public partial class WorkShellView : UserControl
{
    /// <summary>
    /// Builds one navigation group: the group header button followed by the
    /// open-mode and folded-mode entry lists.
    /// </summary>
    private Control BuildNavGroup()
    {
        var root = new StackPanel();
        // Each call makes a fresh scope on its own root, so the names "GroupName" and "GroupState"
        // can be registered once per group without clashing with other groups.
        var scope = new NameScope();
        NameScope.SetNameScope(root, scope);

        var header = new Button();
        root.Children.Add(header);
        // Listening for both bubbled and direct context requests means a request raised on the
        // header or on any child inside it reaches OnGroupContextRequested.
        header.AddHandler(ContextRequestedEvent, OnGroupContextRequested,
            RoutingStrategies.Bubble | RoutingStrategies.Direct);
        header.Classes.Add("navEntry");
        header.Classes.Add("groupHeader");
        // Adds the "selected" class while IsSelected is true and removes it when it becomes false.
        header.BindClass("selected", new Binding("IsSelected"), null);
        header.Bind(ToolTip.TipProperty, new Binding("PointerTip"));
        header.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        header.Bind(AutomationProperties.HelpTextProperty, new Binding("HelpText"));
        header.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        // The header's own data context is the group, so the command is taken from the nearest
        // UserControl ancestor's data context. It can only resolve once the group is attached
        // under that ancestor.
        header.Bind(Button.CommandProperty, new Binding("DataContext.ToggleGroupCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // An empty binding passes the whole data context, the group, as the command parameter.
        header.Bind(Button.CommandParameterProperty, new Binding());

        // A Panel places all its children in the same cell, so the selection bar, monogram and
        // label grid overlap one another.
        var headerContent = new Panel();
        header.Content = headerContent;

        // Selection bar at the leading edge of the header.
        var selectionBar = new Border();
        headerContent.Children.Add(selectionBar);
        ApplyResource(selectionBar, WidthProperty, "Selection.BarThickness");
        ApplyResource(selectionBar, HeightProperty, "Selection.BarLength");
        ApplyResource(selectionBar, MarginProperty, "Rail.SelectionBarMargin");
        selectionBar.HorizontalAlignment = HorizontalAlignment.Left;
        selectionBar.VerticalAlignment = VerticalAlignment.Center;
        ApplyResource(selectionBar, Border.CornerRadiusProperty, "Selection.BarRadius");
        ApplyResource(selectionBar, Border.BackgroundProperty, "Brush.Accent");
        selectionBar.Bind(IsVisibleProperty, new Binding("IsSelected"));

        // Monogram shown when the rail is folded.
        var monogram = new TextBlock();
        headerContent.Children.Add(monogram);
        monogram.Classes.Add("navMono");
        monogram.Bind(TextBlock.TextProperty, new Binding("Monogram"));
        ApplyResource(monogram, TextBlock.FontFamilyProperty, "Font.Body");
        ApplyResource(monogram, TextBlock.FontSizeProperty, "Type.Caption");
        monogram.FontWeight = FontWeight.SemiBold;
        monogram.HorizontalAlignment = HorizontalAlignment.Center;
        monogram.VerticalAlignment = VerticalAlignment.Center;

        var label = new Grid();
        headerContent.Children.Add(label);
        label.Classes.Add("navLabel");
        // The chevron and trailing items keep their natural widths, and the name takes the rest,
        // trimming with an ellipsis when space runs out.
        label.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
        ApplyResource(label, Grid.ColumnSpacingProperty, "Space.3");
        ApplyResource(label, MarginProperty, "Rail.EntryContentMargin");
        label.VerticalAlignment = VerticalAlignment.Center;

        var chevron = new Border();
        label.Children.Add(chevron);
        chevron.Classes.Add("groupChevron");
        Grid.SetColumn(chevron, 0);
        // Groups without entries hide the chevron. The Auto column then takes no width, so the
        // name moves to the leading edge.
        chevron.Bind(IsVisibleProperty, new Binding("CanFold"));

        var chevronIcons = new Panel();
        chevron.Child = chevronIcons;

        var chevronDown = new Path();
        chevronIcons.Children.Add(chevronDown);
        chevronDown.Classes.Add("navIcon");
        chevronDown.Width = 12d;
        chevronDown.Height = 12d;
        chevronDown.Stretch = Stretch.None;
        // The "!" negates the bound value, so exactly one of the down and right chevrons is
        // visible for any IsCollapsed value.
        chevronDown.Bind(IsVisibleProperty, new Binding("!IsCollapsed"));
        ApplyResource(chevronDown, Path.DataProperty, "Icon.ChevronDown12");

        var chevronRight = new Path();
        chevronIcons.Children.Add(chevronRight);
        chevronRight.Classes.Add("navIcon");
        chevronRight.Width = 12d;
        chevronRight.Height = 12d;
        chevronRight.Stretch = Stretch.None;
        chevronRight.Bind(IsVisibleProperty, new Binding("IsCollapsed"));
        ApplyResource(chevronRight, Path.DataProperty, "Icon.ChevronRight12");

        var groupName = new TextBlock();
        label.Children.Add(groupName);
        Grid.SetColumn(groupName, 1);
        // Setting Name alone does not make the control findable here; the explicit Register on the
        // root's scope is what lets it be looked up by name.
        groupName.Name = "GroupName";
        scope.Register("GroupName", groupName);
        groupName.Bind(TextBlock.TextProperty, new Binding("Name"));
        ApplyResource(groupName, TextBlock.FontFamilyProperty, "Font.Body");
        ApplyResource(groupName, TextBlock.FontSizeProperty, "Type.BodyLarge");
        groupName.FontWeight = FontWeight.SemiBold;
        groupName.VerticalAlignment = VerticalAlignment.Center;
        groupName.TextWrapping = TextWrapping.NoWrap;
        groupName.TextTrimming = TextTrimming.CharacterEllipsis;

        var trailing = new StackPanel();
        label.Children.Add(trailing);
        Grid.SetColumn(trailing, 2);
        trailing.Orientation = Orientation.Horizontal;
        ApplyResource(trailing, StackPanel.SpacingProperty, "Space.2");
        trailing.VerticalAlignment = VerticalAlignment.Center;

        var effortBar = new EffortBar();
        trailing.Children.Add(effortBar);
        // The activity bar reuses the selection bar's size, radius and accent brush, so both bars
        // match.
        ApplyResource(effortBar, WidthProperty, "Selection.BarThickness");
        ApplyResource(effortBar, HeightProperty, "Selection.BarLength");
        ApplyResource(effortBar, Border.CornerRadiusProperty, "Selection.BarRadius");
        ApplyResource(effortBar, Border.BackgroundProperty, "Brush.Accent");
        effortBar.VerticalAlignment = VerticalAlignment.Center;
        effortBar.Bind(IsVisibleProperty, new Binding("ShowsStateEffort"));
        // If "Accessibility.ReducedMotion" cannot be resolved on the data context, the property
        // falls back to false.
        effortBar.Bind(EffortBar.ReducedMotionProperty, new Binding("Accessibility.ReducedMotion")
        {
            FallbackValue = false,
        });

        var groupState = new TextBlock();
        trailing.Children.Add(groupState);
        groupState.Name = "GroupState";
        scope.Register("GroupState", groupState);
        groupState.Bind(TextBlock.TextProperty, new Binding("StateText"));
        // Hidden through HasStateText rather than an empty string, so the trailing spacing does
        // not reserve room for an absent label.
        groupState.Bind(IsVisibleProperty, new Binding("ShowsStateWord"));
        ApplyResource(groupState, TextBlock.FontFamilyProperty, "Font.Body");
        ApplyResource(groupState, TextBlock.FontSizeProperty, "Type.Caption");
        groupState.FontWeight = FontWeight.Normal;
        ApplyResource(groupState, TextBlock.ForegroundProperty, "Brush.Ink.Low");
        groupState.VerticalAlignment = VerticalAlignment.Center;

        // Entries while the rail is open.
        var openHost = new Border();
        root.Children.Add(openHost);
        openHost.Classes.Add("openOnly");
        var openEntries = new ItemsControl();
        openHost.Child = openEntries;
        // Only the list control is hidden on collapse; its "openOnly" host stays in the tree.
        openEntries.Bind(IsVisibleProperty, new Binding("!IsCollapsed"));
        openEntries.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        ApplyResource(openEntries, ItemsControl.ItemTemplateProperty, "GroupItemTemplate");

        // Entries while the rail is folded.
        var foldedHost = new Border();
        root.Children.Add(foldedHost);
        foldedHost.Classes.Add("foldedOnly");
        var foldedEntries = new ItemsControl();
        foldedHost.Child = foldedEntries;
        // The folded list follows the same IsCollapsed flag. Both
        // lists share the same Items source and item template.
        foldedEntries.Bind(IsVisibleProperty, new Binding("!IsCollapsed"));
        foldedEntries.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        ApplyResource(foldedEntries, ItemsControl.ItemTemplateProperty, "GroupItemTemplate");

        return root;
    }

    /// <summary>
    /// Looks the key up from this view outward with TryFindResource. When the key is missing,
    /// nothing is set and the property keeps its default, with no exception. When found, the value
    /// is applied once and does not follow later changes to that resource.
    /// </summary>
    private void ApplyResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        if (this.TryFindResource(key, out var value))
        {
            target.SetValue(property, value);
        }
    }
}
