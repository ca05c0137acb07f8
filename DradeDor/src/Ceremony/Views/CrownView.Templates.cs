/*
 * Builds in code the templates the crown view uses: a header row for detail sections, the panel
 * that lays out action buttons, and one button per action item. Each template runs its builder
 * method again for every item, so no two items share controls. The header and button get their
 * values from bindings on the item's data context. The only exception is the chevron, which reads
 * the open state from the nearest enclosing CrownView.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using DradeDor.Ceremony.Passage.Views;
using Path = Avalonia.Controls.Shapes.Path;

namespace DradeDor.Ceremony.Views;

public partial class CrownView : UserControl
{
    /// <summary>
    /// The item argument is ignored; the header text comes from the binding on the data context
    /// instead.
    /// </summary>
    internal static IDataTemplate DetailHeaderTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildDetailHeader());

    internal static ITemplate<Panel?> ActionsPanelTemplate { get; } =
        new FuncTemplate<Panel?>(BuildActionsPanel);

    internal static IDataTemplate ActionButtonTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildActionButton());

    private static Control BuildDetailHeader()
    {
        var panel = new DockPanel { Margin = new Thickness(12, 0, 12, 0) };

        var chevron = new Path();
        // Children are added before the title because a DockPanel lays out in order and its last
        // child fills the remaining space, so the title must stay last.
        panel.Children.Add(chevron);
        DockPanel.SetDock(chevron, Dock.Right);
        chevron.Classes.Add("detailChevron");
        // The chevron carries the "open" class while the enclosing CrownView's data context
        // reports IsDetailsOpen as true.
        chevron.BindClass(
            "open",
            new Binding("DataContext.IsDetailsOpen")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(CrownView),
                },
                FallbackValue = "False",
            },
            null);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        // Two segments forming a V that points down.
        chevron.Data = Geometry.Parse("M2,4 L6,8 L10,4");

        var title = new TextBlock();
        panel.Children.Add(title);
        title.VerticalAlignment = VerticalAlignment.Center;
        // Resource observables keep font, size and brush in step if the resources change.
        title.Bind(TextBlock.FontFamilyProperty, title.GetResourceObservable("Font.Body"));
        title.Bind(TextBlock.FontSizeProperty, title.GetResourceObservable("Type.BodyStrong"));
        title.FontWeight = FontWeight.SemiBold;
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("Brush.Ink.High"));
        // A path-less binding shows the data context itself, the header item, as the text.
        title.Bind(TextBlock.TextProperty, new Binding());

        return panel;
    }

    private static Panel BuildActionsPanel()
    {
        return new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 8,
            LineSpacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
    }

    private static Control BuildActionButton()
    {
        var button = new Button();
        // Style classes switch on and off with the item's flags.
        button.BindClass("primary", new Binding("IsPrimary"), null);
        button.BindClass("quiet", new Binding("IsQuiet"), null);
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(Button.CommandProperty, new Binding("Command"));
        button.Bind(AutomationProperties.HelpTextProperty, new Binding("HelpText"));
        button.Bind(
            ToolTip.TipProperty,
            new Binding("Tip") { Converter = TipCardConverter.Instance });
        return button;
    }
}
