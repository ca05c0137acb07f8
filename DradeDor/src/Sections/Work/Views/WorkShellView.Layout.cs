/*
 * Builds the work shell's whole visual tree in code. The tree is a two-column grid: the left
 * column holds the side menu (tab list, scrolling group list, footer list and a width sizer) and
 * the right column holds the screen area (title band with step markers, current screen, activity
 * line and toasts). Every part binds by path to the DataContext. That gives the view model control
 * of RailTabs, Groups, Footer, PaneWidth, IsAtHome, CurrentContent, ActivityLedger and Status.Toasts. Styles
 * added first give the wide look, and a width query on the menu swaps in the folded look. Named
 * parts go into one NameScope that is attached and completed only after both halves are built.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using DradeDor.Ceremony.Passage;
using DradeDor.Controls;
using DradeDor.Motion;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.Consent;
using DradeDor.Sections.Library.Voice;
using DradeDor.Sections.NewLikeness;
using DradeDor.Sections.NewLikeness.Views;
using DradeDor.Sections.Scenes;
using DradeDor.Themes;
using Path = Avalonia.Controls.Shapes.Path;

namespace DradeDor.Sections.Work.Views;

/// <summary>The work shell: a side menu of tabs, groups and footer entries beside the current
/// screen. Below 799 wide the menu folds to its compact width and shows its entries as icons.</summary>
public partial class WorkShellView : UserControl
{
    public WorkShellView() => InitializeComponent();

    /// <summary>
    /// Resources.Add throws on a duplicate key, so this must run once per instance. The two
    /// resources are added before any child is built. The NameScope is completed last, because
    /// registering a name after Complete throws.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        SetValue(BackgroundProperty, Res("Brush.Ground"));
        SetValue(FontFamilyProperty, Res("Font.Body"));
        SetValue(TextElement.ForegroundProperty, Res("Brush.Ink.High"));
        UseLayoutRounding = true;
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.Antialias);

        Resources.Add("NavEntryContent", BuildNavEntryContent());
        Resources.Add("GroupItemTemplate", RailItemTemplate);

        AddStyles();

        var shell = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        };
        Container.SetName(shell, "WorkShell");
        Container.SetSizing(shell, ContainerSizing.Width);
        Content = shell;

        shell.Children.Add(BuildNavPane(scope));
        shell.Children.Add(BuildScreenArea(scope));

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Base styles for the wide layout. At equal priority a later style beats an earlier one. For
    /// example, a navEntry that is both selected and disabled gets the disabled icon fill, because
    /// that style is added after the selected one.
    /// </summary>
    private void AddStyles()
    {
        Styles.Add(new Style(x => x.OfType<MenuFlyoutPresenter>().Class("groupMenu"))
        {
            Setters =
            {
                new Setter(ThemeMotion.RoleProperty, ThemeMotionRole.Flyout),
                new Setter(TemplatedControl.BackgroundProperty, Res("Brush.Surface")),
                new Setter(TemplatedControl.BorderBrushProperty, Res("Brush.Edge.Flyout")),
                new Setter(TemplatedControl.CornerRadiusProperty, Res("Corner.Surface")),
            },
        });

        // Hover and keyboard selection in the group menu share one fill. The selector reaches
        // through the MenuItem template to its PART_LayoutRoot border.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<MenuFlyoutPresenter>().Class("groupMenu").Descendant().OfType<MenuItem>().Class(":pointerover")
                .Template().OfType<Border>().Name("PART_LayoutRoot"),
            x.OfType<MenuFlyoutPresenter>().Class("groupMenu").Descendant().OfType<MenuItem>().Class(":selected")
                .Template().OfType<Border>().Name("PART_LayoutRoot")))
        {
            Setters = { new Setter(Border.BackgroundProperty, Res("Brush.Control.Fill.Hover")) },
        });

        Styles.Add(new Style(x => x.OfType<MenuFlyoutPresenter>().Class("groupMenu").Descendant().OfType<MenuItem>().Class("danger"))
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, Res("Brush.Signal.Error")) },
        });

        // The error colour is also set on the header presenter inside the template for hover,
        // selected and pressed. That way a danger entry stays red in every interactive state, not
        // only at rest.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<MenuFlyoutPresenter>().Class("groupMenu").Descendant().OfType<MenuItem>().Class("danger").Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_HeaderPresenter"),
            x.OfType<MenuFlyoutPresenter>().Class("groupMenu").Descendant().OfType<MenuItem>().Class("danger").Class(":selected")
                .Template().OfType<ContentPresenter>().Name("PART_HeaderPresenter"),
            x.OfType<MenuFlyoutPresenter>().Class("groupMenu").Descendant().OfType<MenuItem>().Class("danger").Class(":pressed")
                .Template().OfType<ContentPresenter>().Name("PART_HeaderPresenter")))
        {
            Setters = { new Setter(ContentPresenter.ForegroundProperty, Res("Brush.Signal.Error")) },
        });

        // The one-pixel border is transparent, so it reserves space without showing. Padding is
        // zero because the entry's inner spacing comes from the itemContent grid margin.
        Styles.Add(new Style(x => x.OfType<Button>().Class("navEntry"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, Res("Corner.Control")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.HeightProperty, Res("Rail.EntryHeight")),
                new Setter(Layoutable.MarginProperty, Res("Rail.EntryMargin")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(TemplatedControl.ForegroundProperty, Res("Brush.Ink.Low")),
                new Setter(Layoutable.UseLayoutRoundingProperty, true),
            },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("navEntry").Class("selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Res("Brush.Surface.Raised")),
                new Setter(TemplatedControl.ForegroundProperty, Res("Brush.Ink.High")),
            },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("navEntry").Descendant().OfType<Path>().Class("navIcon"))
        {
            Setters = { new Setter(Shape.FillProperty, Res("Brush.Ink.Low")) },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("navEntry").Class("selected").Descendant().OfType<Path>().Class("navIcon"))
        {
            Setters = { new Setter(Shape.FillProperty, Res("Brush.Ink.High")) },
        });

        // Entries that are disabled or carry the shut class both draw their icon in disabled ink.
        // A shut entry can still be enabled, which is why it gets its own style below.
        Styles.Add(new Style(x => x.OfType<Button>().Class("navEntry").Class(":disabled").Descendant().OfType<Path>().Class("navIcon"))
        {
            Setters = { new Setter(Shape.FillProperty, Res("Brush.Ink.Disabled")) },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("navEntry").Class("shut").Descendant().OfType<Path>().Class("navIcon"))
        {
            Setters = { new Setter(Shape.FillProperty, Res("Brush.Ink.Disabled")) },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("tab").Class(":disabled"))
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, Res("Brush.Ink.Disabled")) },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("tab").Class("shut"))
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, Res("Brush.Ink.Disabled")) },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("step").Class(":disabled"))
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, Res("Brush.Ink.Disabled")) },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("navEntry").Class(":disabled").Template().OfType<Border>().Name("PART_Root"))
        {
            Setters = { new Setter(Border.BorderBrushProperty, Brushes.Transparent) },
        });

        // A shut entry shows no hover or pressed background, so it looks inert even though it
        // still takes input.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("navEntry").Class("shut").Class(":pointerover").Template().OfType<Border>().Name("PART_Root"),
            x.OfType<Button>().Class("navEntry").Class("shut").Class(":pressed").Template().OfType<Border>().Name("PART_Root")))
        {
            Setters = { new Setter(Border.BackgroundProperty, Brushes.Transparent) },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("groupItem").Class("shut"))
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, Res("Brush.Ink.Disabled")) },
        });

        // Inner spacing of entries in the wide layout. The folded query replaces it with
        // Rail.EntryContentMargin.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("itemContent"))
        {
            Setters = { new Setter(Layoutable.MarginProperty, new Thickness(27, 0, 12, 0)) },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("groupHeader"))
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, Res("Brush.Ink.High")) },
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("groupChevron"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Layoutable.WidthProperty, Res("Icon.Size.Rail")),
                new Setter(Layoutable.HeightProperty, Res("Icon.Size.Rail")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // foldedOnly, navMono and navDot parts start hidden. The folded query turns them on, while
        // openOnly parts are hidden only by that query.
        Styles.Add(new Style(x => x.OfType<Border>().Class("foldedOnly"))
        {
            Setters = { new Setter(IsVisibleProperty, false) },
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("navMono"))
        {
            Setters = { new Setter(IsVisibleProperty, false) },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("activityLine"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 8, 12, 8)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
            },
        });

        // The width is bound through a style setter instead of a local value. A style setter can
        // be overridden by the compact width in the pane's own query, but a local value would
        // outrank it and the pane could never fold.
        Styles.Add(new Style(x => x.OfType<Border>().Name("NavPane"))
        {
            Setters = { new Setter(Layoutable.WidthProperty, new Binding("PaneWidth")) },
        });

        // Tooltips are off for plain entries in the wide layout, where the label already shows.
        // Shut, disabled and group-header entries turn them back on. When folded, the query
        // enables them for every entry, because labels are hidden.
        Styles.Add(new Style(x => x.OfType<Button>().Class("navEntry"))
        {
            Setters = { new Setter(ToolTip.ServiceEnabledProperty, false) },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("navEntry").Class("shut"))
        {
            Setters =
            {
                new Setter(ToolTip.ServiceEnabledProperty, true),
                new Setter(ToolTip.PlacementProperty, PlacementMode.RightEdgeAlignedTop),
                new Setter(ToolTip.HorizontalOffsetProperty, 8d),
            },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("navEntry").Class(":disabled"))
        {
            Setters =
            {
                new Setter(ToolTip.ServiceEnabledProperty, true),
                new Setter(ToolTip.PlacementProperty, PlacementMode.RightEdgeAlignedTop),
                new Setter(ToolTip.HorizontalOffsetProperty, 8d),
            },
        });

        Styles.Add(new Style(x => x.OfType<Ellipse>().Class("navDot"))
        {
            Setters = { new Setter(IsVisibleProperty, false) },
        });

        // Steps are indented under their group in the wide layout. The folded query sets the
        // indent to zero.
        Styles.Add(new Style(x => x.OfType<ItemsControl>().Class("stepList"))
        {
            Setters = { new Setter(Layoutable.MarginProperty, Res("Rail.StepIndent")) },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("navEntry").Class("groupHeader"))
        {
            Setters =
            {
                new Setter(ToolTip.ServiceEnabledProperty, true),
                new Setter(ToolTip.PlacementProperty, PlacementMode.RightEdgeAlignedTop),
                new Setter(ToolTip.HorizontalOffsetProperty, 8d),
            },
        });
    }

    /// <summary>
    /// Builds the left column. A Panel overlays the sizer on the rail's right edge, and all folding
    /// is driven by one width query attached to this border.
    /// </summary>
    private Border BuildNavPane(NameScope scope)
    {
        var navPane = new Border { Name = "NavPane" };
        scope.Register("NavPane", navPane);
        Grid.SetColumn(navPane, 0);
        // The "!" inverts the bool, so the menu is hidden while IsAtHome is true.
        navPane.Bind(IsVisibleProperty, new Binding("!IsAtHome"));
        navPane.SetValue(Border.BackgroundProperty, Res("Brush.Surface.Sunken"));

        // While the WorkShell grid is at most 799 wide, these styles apply together. For example,
        // at 700 wide the pane takes Rail.CompactPaneWidth, labels and openOnly parts hide, dots,
        // monograms and foldedOnly parts show, and the sizer hides so the folded width cannot be
        // dragged.
        navPane.Styles.Add(new TextScaledQuery
        {
            Name = "WorkShell",
            MaxWidth = 799,
            Children =
            {
                new Style(x => x.OfType<Border>().Name("NavPane"))
                {
                    Setters = { new Setter(Layoutable.WidthProperty, Res("Rail.CompactPaneWidth")) },
                },
                new Style(x => x.Is<Control>().Class("navLabel"))
                {
                    Setters = { new Setter(IsVisibleProperty, false) },
                },
                new Style(x => x.OfType<Ellipse>().Class("navDot"))
                {
                    Setters = { new Setter(IsVisibleProperty, true) },
                },
                new Style(x => x.OfType<ItemsControl>().Class("stepList"))
                {
                    Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0)) },
                },
                new Style(x => x.OfType<Button>().Class("navEntry"))
                {
                    Setters = { new Setter(ToolTip.ServiceEnabledProperty, true) },
                },
                new Style(x => x.OfType<Border>().Class("openOnly"))
                {
                    Setters = { new Setter(IsVisibleProperty, false) },
                },
                new Style(x => x.OfType<Border>().Class("foldedOnly"))
                {
                    Setters = { new Setter(IsVisibleProperty, true) },
                },
                new Style(x => x.OfType<TextBlock>().Class("navMono"))
                {
                    Setters = { new Setter(IsVisibleProperty, true) },
                },
                new Style(x => x.OfType<Grid>().Class("itemContent"))
                {
                    Setters = { new Setter(Layoutable.MarginProperty, Res("Rail.EntryContentMargin")) },
                },
                new Style(x => x.OfType<Thumb>().Name("PaneSizer"))
                {
                    Setters = { new Setter(IsVisibleProperty, false) },
                },
            },
        });

        // Both children fill the same cell. The right-aligned sizer therefore sits on top of the
        // rail's edge and takes no width of its own.
        var panel = new Panel();
        navPane.Child = panel;

        // Tabs sit in an auto-sized top row and footer entries in an auto-sized bottom row. Only
        // the star row between them, holding the groups, scrolls, so tabs and footer stay in place
        // however many groups there are.
        var rail = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
        };
        panel.Children.Add(rail);

        var tabList = new ItemsControl { Name = "TabList" };
        scope.Register("TabList", tabList);
        Grid.SetRow(tabList, 0);
        tabList.SetValue(MarginProperty, Res("Rail.ListMargin"));
        tabList.Bind(ItemsControl.ItemsSourceProperty, new Binding("RailTabs"));
        // The template ignores its item and parent arguments and builds a fresh entry per item.
        // The entry reaches its WorkTab through the inherited DataContext.
        tabList.ItemTemplate = new FuncDataTemplate<WorkTab>((_, scope) => BuildTabEntry(scope));
        rail.Children.Add(tabList);

        // Horizontal scrolling is disabled, so group entries are measured at the pane's width
        // instead of growing sideways.
        var groupScroll = new ScrollViewer
        {
            Name = "GroupScroll",
            Background = Brushes.Transparent,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        scope.Register("GroupScroll", groupScroll);
        Grid.SetRow(groupScroll, 1);
        rail.Children.Add(groupScroll);

        var groupList = new ItemsControl
        {
            Name = "GroupList",
            Margin = new Thickness(0, 8, 0, 0),
        };
        scope.Register("GroupList", groupList);
        groupList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Groups"));
        groupList.ItemTemplate = new FuncDataTemplate<LikenessGroup>((_, _) => BuildNavGroup());
        groupScroll.Content = groupList;

        var foot = new StackPanel();
        Grid.SetRow(foot, 2);
        foot.SetValue(MarginProperty, Res("Rail.FootMargin"));
        rail.Children.Add(foot);

        // A thin divider between the scrolling groups and the footer entries. Its height, margin
        // and colour come from resources.
        var footRule = new Border { Name = "FootRule" };
        scope.Register("FootRule", footRule);
        footRule.SetValue(HeightProperty, Res("Rail.FootRuleHeight"));
        footRule.SetValue(MarginProperty, Res("Rail.FootRuleMargin"));
        footRule.SetValue(Border.BackgroundProperty, Res("Brush.Divider"));
        foot.Children.Add(footRule);

        var footList = new ItemsControl { Name = "FootList" };
        scope.Register("FootList", footList);
        footList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Footer"));
        footList.ItemTemplate = new FuncDataTemplate<WorkTab>((_, _) => BuildFootEntry());
        foot.Children.Add(footList);

        var paneSizer = new Thumb
        {
            Name = "PaneSizer",
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        scope.Register("PaneSizer", paneSizer);
        paneSizer.SetValue(ThemeProperty, Res("PaneSizer"));
        paneSizer.SetValue(WidthProperty, Res("Rail.SizerWidth"));
        paneSizer.SetValue(MarginProperty, Res("Rail.SizerMargin"));
        WireSizer(paneSizer);
        // Screen readers get a name and key help for the sizer. The help text describes the keys
        // the user is told to use.
        AutomationProperties.SetName(paneSizer, "Menu width");
        AutomationProperties.SetHelpText(paneSizer, "Drag, or press Left and Right, to change the width of the menu. Home puts it back.");
        panel.Children.Add(paneSizer);

        return navPane;
    }

    /// <summary>
    /// Builds the right column: title band, current screen, activity line and toasts, top to bottom
    /// in four rows.
    /// </summary>
    private Grid BuildScreenArea(NameScope scope)
    {
        // Only the screen row is star-sized. Title, activity and toasts take their natural height,
        // and a row whose content is hidden collapses.
        var area = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(40, 32, 40, 32),
        };
        // Column and span come from the view model. This lets it keep the area in the second
        // column or stretch it over the first, where the menu sits.
        area.Bind(Grid.ColumnProperty, new Binding("ContentColumn"));
        area.Bind(Grid.ColumnSpanProperty, new Binding("ContentColumnSpan"));

        var screenTitle = new FoldingBand
        {
            Name = "ScreenTitle",
            RowSpacing = PaneKeyStep,
            StackSpacing = 12,
            Margin = new Thickness(0, 0, 0, ArrivalRise),
        };
        scope.Register("ScreenTitle", screenTitle);
        Grid.SetRow(screenTitle, 0);
        screenTitle.Bind(IsVisibleProperty, new Binding("!IsAtHome"));
        area.Children.Add(screenTitle);

        var title = new TextBlock
        {
            FontWeight = FontWeight.Normal,
            LineHeight = 36,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.None,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The title is the band's one slack-taking child and gets a row floor, so the band can
        // decide when to stack the steps below it.
        FoldingBand.SetTakesTheSlack(title, true);
        // ProvideValue may return a plain value or a binding. Apply sets the first and binds the
        // second.
        Apply(title, FoldingBand.RowFloorProperty, new TextScaledExtension("160").ProvideValue(null!));
        title.Bind(TextBlock.TextProperty, new Binding("CurrentTitle"));
        title.Bind(IsVisibleProperty, new Binding("!IsAtHome"));
        title.SetValue(TextBlock.FontFamilyProperty, Res("Font.Display"));
        title.SetValue(TextBlock.FontSizeProperty, Res("Type.Title"));
        title.SetValue(TextBlock.ForegroundProperty, Res("Brush.Ink.High"));
        screenTitle.Children.Add(title);

        var titleSteps = new ContentControl
        {
            Name = "TitleSteps",
            Margin = new Thickness(-4, 0, -4, 0),
            Padding = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        scope.Register("TitleSteps", titleSteps);
        // The converter filters CurrentScreen before it reaches this host. Of the templates added
        // below, the first one whose type matches the content builds the step markers.
        titleSteps.Bind(ContentControl.ContentProperty, new Binding("CurrentContent")
        {
            Converter = OnlyTheStepsScreenConverter.Instance,
        });
        titleSteps.DataTemplates.Add(new FuncDataTemplate<NewLikenessViewModel>((_, _) => BuildNewLikenessSteps()));
        titleSteps.DataTemplates.Add(new FuncDataTemplate<CloudGpuViewModel>((_, _) => BuildCloudGpuTitle()));
        titleSteps.DataTemplates.Add(new FuncDataTemplate<ScenesViewModel>((_, _) => BuildScenesSteps()));
        titleSteps.DataTemplates.Add(new FuncDataTemplate<RunHeaderViewModel>((_, _) => BuildRunHeader()));
        titleSteps.DataTemplates.Add(new FuncDataTemplate<VoiceViewModel>((_, _) => BuildVoiceTitle()));
        titleSteps.DataTemplates.Add(new FuncDataTemplate<CalletecCloudRunViewModel>((_, _) => BuildCloudRunHeader()));
        screenTitle.Children.Add(titleSteps);

        // The negative margin and matching padding cancel on the left, top and bottom at 4 each.
        // The screen's layout box stays flush with the title, yet its content has room to draw
        // past that edge.
        var tabHost = new ContentControl
        {
            Name = "TabHost",
            Margin = new Thickness(-4, -4, -24, -4),
            Padding = new Thickness(4, 4, ArrivalRise, 4),
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        scope.Register("TabHost", tabHost);
        Grid.SetRow(tabHost, 1);
        tabHost.Bind(ContentControl.ContentProperty, new Binding("CurrentContent"));
        // These templates in the host's own DataTemplates are tried first when CurrentScreen is a
        // voice or add-voice view model.
        tabHost.DataTemplates.Add(new FuncDataTemplate<VoiceViewModel>((_, _) => BuildVoice()));
        tabHost.DataTemplates.Add(new FuncDataTemplate<AddVoiceViewModel>((_, _) => BuildAddVoice()));
        area.Children.Add(tabHost);

        var activityRow = new Panel
        {
            Name = "ActivityRow",
            Margin = new Thickness(0, PaneKeyStep, 0, 0),
        };
        scope.Register("ActivityRow", activityRow);
        Grid.SetRow(activityRow, 2);
        // The whole row, including its top gap, hides when ShowsActivity is false.
        activityRow.Bind(IsVisibleProperty, new Binding("ShowsActivity"));
        area.Children.Add(activityRow);

        var activityHost = new ContentControl
        {
            Name = "ActivityHost",
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        scope.Register("ActivityHost", activityHost);
        activityHost.Bind(ContentControl.ContentProperty, new Binding("ActivityLedger"));
        // The pressable class follows ActivityIsPressable and picks between the two templates
        // below. The pressable style is added later and has the more specific selector, so it wins
        // while the class is set. Both templates are typed to EffortLedgerViewModel, so other
        // Activity types match neither.
        activityHost.BindClass("pressable", new Binding("ActivityHasPlace"), null);
        activityHost.Styles.Add(new Style(x => x.OfType<ContentControl>().Name("ActivityHost"))
        {
            Setters =
            {
                new Setter(ContentControl.ContentTemplateProperty,
                    new FuncDataTemplate<EffortLedgerViewModel>((_, scope) => BuildActivityStill(scope))),
            },
        });
        activityHost.Styles.Add(new Style(x => x.OfType<ContentControl>().Name("ActivityHost").Class("pressable"))
        {
            Setters =
            {
                new Setter(ContentControl.ContentTemplateProperty,
                    new FuncDataTemplate<EffortLedgerViewModel>((_, scope) => BuildActivityLine(scope))),
            },
        });
        activityRow.Children.Add(activityHost);

        var toasts = new ItemsControl
        {
            Name = "Toasts",
            Margin = new Thickness(0, PaneKeyStep, 0, 0),
        };
        scope.Register("Toasts", toasts);
        Grid.SetRow(toasts, 3);
        // Binds to Items on the Toasts object. The :empty style hides the list when there are no
        // items, so its top margin leaves no gap under the activity row.
        toasts.Bind(ItemsControl.ItemsSourceProperty, new Binding("Status.Toasts"));
        toasts.Styles.Add(new Style(x => x.OfType<ItemsControl>().Name("Toasts").Class(":empty"))
        {
            Setters = { new Setter(IsVisibleProperty, false) },
        });
        toasts.ItemTemplate = new FuncDataTemplate<ToastViewModel>((_, _) => BuildToast());
        area.Children.Add(toasts);

        return area;
    }

    /// <summary>
    /// Resolves a key from this control first, then from the application. Before the control joins
    /// a tree, the application lookup is what finds theme keys. The value is read once and stored,
    /// so it does not follow later resource changes, and a missing key yields null.
    /// </summary>
    private object? Res(string key) =>
        this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);

    /// <summary>
    /// Lets a value that may be either a binding or a constant be applied with one call. A
    /// BindingBase is bound, and anything else, including null, is set directly.
    /// </summary>
    private static void Apply(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
