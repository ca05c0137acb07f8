/*
 * Builds the assistant's whole visual tree in code and binds every part by path to the
 * DataContext, using a five-row grid: header, scrolling step host, progress, notices and footer.
 * Every named part is registered in one NameScope. That scope is attached to the control and
 * completed only after the last registration. Styles added to the control draw footer notes,
 * toasts, step markers and the scroll bar, and switch on classes such as setup, wide, current and
 * done. The helpers at the end build the repeated pieces (progress lines, footer rows, action
 * groups with held-reason lines, foot notes) and register their names in the same scope that
 * BuildChrome passes in.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using DradeDor.Controls;
using DradeDor.Themes;
using Path = Avalonia.Controls.Shapes.Path;

namespace DradeDor.Navigation;

public partial class WizardShellView : UserControl
{
    private void BuildChrome()
    {
        // One scope collects every part name below. It is attached and completed at the end of the
        // method, after the last helper has registered its parts.
        var scope = new NameScope();

        // The control registers itself as "Shell" so it can be found by name within the same scope
        // as its parts.
        Name = "Shell";
        scope.Register("Shell", this);
        // Theme values are looked up once through Res and set as plain values, not as dynamic
        // resource references. A later change to these resources does not reach controls that are
        // already built.
        SetValue(BackgroundProperty, Res("Brush.Ground"));
        SetValue(FontFamilyProperty, Res("Font.Body"));
        SetValue(ForegroundProperty, Res("Brush.Ink.High"));
        UseLayoutRounding = true;
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.Antialias);

        // Base rule for foot notes: right-aligned and capped at 420 wide. The rules after it
        // override parts of this for the stacked and setup cases. Where two rules match the same
        // element, the one added later supplies the value.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("footerNote"))
        {
            Setters =
            {
                new Setter(MaxWidthProperty, 420d),
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Right),
            },
        });
        // When the footer panel carries the stacked pseudo-class, its notes may grow to 640 wide
        // instead of 420.
        Styles.Add(new Style(x => x.OfType<WizardFooterPanel>().Class(":stacked").Descendant().OfType<TextBlock>().Class("footerNote"))
        {
            Setters = { new Setter(MaxWidthProperty, 640d) },
        });
        Styles.Add(new Style(x => x.OfType<DockPanel>().Name("PART_FootNotes"))
        {
            Setters =
            {
                new Setter(MarginProperty, new Thickness(12, 0, 12, 0)),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Right),
            },
        });
        Styles.Add(new Style(x => x.OfType<StackPanel>().Name("PART_FootActions"))
        {
            Setters = { new Setter(StackPanel.SpacingProperty, 12d) },
        });
        // In setup mode the notes block moves to the left, keeps 16 on its right side only, and
        // drops the 12-wide side margins of the base rule.
        Styles.Add(new Style(x => x.OfType<WizardFooterPanel>().Class("setup").Descendant().OfType<DockPanel>().Name("PART_FootNotes"))
        {
            Setters =
            {
                new Setter(MarginProperty, new Thickness(0, 0, 16, 0)),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Left),
            },
        });
        // Setup-mode notes are left-aligned both as text and as elements, and widen to 640.
        Styles.Add(new Style(x => x.OfType<WizardFooterPanel>().Class("setup").Descendant().OfType<TextBlock>().Class("footerNote"))
        {
            Setters =
            {
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Left),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(MaxWidthProperty, 640d),
            },
        });
        // Setup mode tightens the spacing between footer actions from 12 to 8.
        Styles.Add(new Style(x => x.OfType<WizardFooterPanel>().Class("setup").Descendant().OfType<StackPanel>().Name("PART_FootActions"))
        {
            Setters = { new Setter(StackPanel.SpacingProperty, 8d) },
        });
        // In setup mode the screen grid is capped at a width taken from TextScaledExtension with
        // the argument "960".
        Styles.Add(new Style(x => x.OfType<Grid>().Name("PART_Screen").Class("setup"))
        {
            Setters = { new Setter(MaxWidthProperty, new TextScaledExtension("960").ProvideValue(null!)) },
        });
        // The wide class is on only for the Welcome step (see the binding below). This later rule
        // lifts the cap to infinity, so that step uses the full width.
        Styles.Add(new Style(x => x.OfType<Grid>().Name("PART_Screen").Class("setup").Class("wide"))
        {
            Setters = { new Setter(MaxWidthProperty, double.PositiveInfinity) },
        });
        // Toasts wrap and use high ink by default. The warn and error classes that follow replace
        // only the foreground.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("toast"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Res("Brush.Ink.High")),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("toast").Class("warn"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Res("Brush.Signal.Warn")) },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("toast").Class("error"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Res("Brush.Signal.Error")) },
        });
        // Step entry buttons have no visible chrome at rest. The negative margin is one pixel
        // wider than the padding on each side (7 against 6, 3 against 2), so the button reaches
        // outward and its label keeps its place beside unpadded neighbours. The hover and pressed
        // fills then extend beyond the text.
        Styles.Add(new Style(x => x.OfType<Button>().Class("stepEntry"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 2, 6, 2)),
                new Setter(MarginProperty, new Thickness(-7, -3, -7, -3)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal),
            },
        });
        // The hover and pressed fills go on the template's PART_Root border, not on the button's
        // Background. The style above keeps that Background transparent.
        Styles.Add(new Style(x => x.OfType<Button>().Class("stepEntry").Class(":pointerover").Template().OfType<Border>().Name("PART_Root"))
        {
            Setters = { new Setter(Border.BackgroundProperty, Res("Brush.Surface.Raised")) },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("stepEntry").Class(":pressed").Template().OfType<Border>().Name("PART_Root"))
        {
            Setters = { new Setter(Border.BackgroundProperty, Res("Brush.Surface.Pressed")) },
        });
        // Disabled step entries keep a transparent border.
        Styles.Add(new Style(x => x.OfType<Button>().Class("stepEntry").Class(":disabled").Template().OfType<Border>().Name("PART_Root"))
        {
            Setters = { new Setter(Border.BorderBrushProperty, Brushes.Transparent) },
        });
        // Step marker rings, numbers and words are faint by default. The marker's StackPanel
        // carries a current or done class, and the rules below restyle its descendants for those
        // states. For example, the current ring becomes accent-coloured and 2 thick.
        Styles.Add(new Style(x => x.OfType<Ellipse>().Class("ring"))
        {
            Setters =
            {
                new Setter(Shape.StrokeProperty, Res("Brush.Ink.Faint")),
                new Setter(Shape.StrokeThicknessProperty, 1d),
            },
        });
        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("current").Descendant().OfType<Ellipse>().Class("ring"))
        {
            Setters =
            {
                new Setter(Shape.StrokeProperty, Res("Brush.Accent")),
                new Setter(Shape.StrokeThicknessProperty, 2d),
            },
        });
        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("done").Descendant().OfType<Ellipse>().Class("ring"))
        {
            Setters = { new Setter(Shape.StrokeProperty, Res("Brush.Ink.Low")) },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("number"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Res("Brush.Ink.Faint")) },
        });
        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("current").Descendant().OfType<TextBlock>().Class("number"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Res("Brush.Ink.High")) },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("word"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Res("Brush.Ink.Faint")) },
        });
        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("current").Descendant().OfType<TextBlock>().Class("word"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Res("Brush.Ink.High")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            },
        });
        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("done").Descendant().OfType<TextBlock>().Class("word"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Res("Brush.Ink.Low")) },
        });
        // Shifts the vertical scroll bar 4 to the right. Together with the scroll viewer's -4 side
        // margins and the host's 4 padding, step content stays aligned with the rest of the screen
        // while the bar sits just outside it.
        Styles.Add(new Style(x => x.OfType<ScrollViewer>().Name("PART_StepScroll").Template().OfType<ScrollBar>().Name("PART_VerticalScrollBar"))
        {
            Setters = { new Setter(MarginProperty, new Thickness(4, 0, -4, 0)) },
        });

        // Screen grid: header, step content, progress, toasts, footer.
        var screen = new Grid
        {
            Name = "PART_Screen",
            RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto,Auto"),
        };
        scope.Register("PART_Screen", screen);
        // The setup class drives every setup-scoped rule above that targets PART_Screen.
        screen.BindClass("setup", new Binding("IsSetup"), null);
        // ObjectConverters.Equal compares the current step key with "Welcome", so the wide class
        // is on only for that step.
        screen.BindClass("wide", new Binding("Navigation.CurrentStep.Key")
        {
            FallbackValue = null,
            Converter = ObjectConverters.Equal,
            ConverterParameter = "Welcome",
        }, null);
        // The outer margin is recomputed from IsSetup and the shell's own width. Binding
        // Bounds.Width with this control as Source means the padding follows every resize.
        screen.Bind(MarginProperty, new MultiBinding
        {
            Converter = WizardShellViewModel.ScreenPaddingFor,
            Bindings =
            {
                new Binding("IsSetup"),
                new Binding("Bounds.Width") { Source = this },
            },
        });
        Content = screen;

        // Header
        var header = new Grid
        {
            Name = "PART_Header",
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Height = 40,
            Margin = new Thickness(0, 0, 0, 20),
        };
        scope.Register("PART_Header", header);
        // Row 0 holds a 40-high header. It is visible only in setup mode.
        Grid.SetRow(header, 0);
        header.Bind(IsVisibleProperty, new Binding("IsSetup"));
        header.SetValue(Panel.BackgroundProperty, Res("Brush.Ground"));
        screen.Children.Add(header);

        // Long titles are cut with an ellipsis instead of wrapping, because the header has a fixed
        // height.
        var displayTitle = new TextBlock
        {
            Name = "PART_DisplayTitle",
            FontWeight = FontWeight.Normal,
            LineHeight = 36,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        scope.Register("PART_DisplayTitle", displayTitle);
        Grid.SetColumn(displayTitle, 0);
        displayTitle.Bind(TextBlock.TextProperty, new Binding("Navigation.Title"));
        displayTitle.SetValue(TextBlock.FontFamilyProperty, Res("Font.Display"));
        displayTitle.SetValue(TextBlock.FontSizeProperty, Res("Type.Title"));
        displayTitle.SetValue(TextBlock.ForegroundProperty, Res("Brush.Ink.High"));
        header.Children.Add(displayTitle);

        // The step markers sit in the Auto column to the right of the title. The item template
        // wraps each WizardStepMark in BuildStepMark.
        var steps = new ItemsControl
        {
            Name = "PART_Steps",
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ItemsPanel = new FuncTemplate<Panel?>(BuildStepsPanel),
            ItemTemplate = new FuncDataTemplate<WizardStepMark>((mark, _) => BuildStepMark(mark)),
        };
        scope.Register("PART_Steps", steps);
        Grid.SetColumn(steps, 1);
        steps.Bind(ItemsControl.ItemsSourceProperty, new Binding("StepMarks"));
        // Gives the marker list an accessible name, because it has no visible label.
        AutomationProperties.SetName(steps, "Steps");
        header.Children.Add(steps);

        // Step content
        var fold = new WholeLineFold();
        Grid.SetRow(fold, 1);
        screen.Children.Add(fold);

        var foldPanel = new Panel();
        fold.Child = foldPanel;

        // Horizontal scrolling is disabled, so step content is measured to the available width and
        // must wrap instead of running sideways.
        var stepScroll = new ScrollViewer
        {
            Name = "PART_StepScroll",
            Background = Brushes.Transparent,
            Margin = new Thickness(-4, 0, -4, 0),
            ClipToBounds = true,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        scope.Register("PART_StepScroll", stepScroll);
        foldPanel.Children.Add(stepScroll);

        // The active step view is shown here. Top alignment keeps short steps at the top of the
        // scroll area instead of centring them.
        var stepHost = new ContentControl
        {
            Name = "StepHost",
            Padding = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        scope.Register("StepHost", stepHost);
        stepHost.Bind(ContentControl.ContentProperty, new Binding("ActiveScreen"));
        stepScroll.Content = stepHost;

        // A one-pixel line along the bottom edge of the scroll area. It ignores hit testing, so
        // clicks reach the content beneath it.
        var stepFoldMark = new Border
        {
            Name = "PART_StepFoldMark",
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = 1,
            UseLayoutRounding = true,
            IsHitTestVisible = false,
        };
        scope.Register("PART_StepFoldMark", stepFoldMark);
        stepFoldMark.SetValue(Border.BackgroundProperty, Res("Brush.Edge.Control"));
        // ScrollBarMaximum is zero when the content fits and positive when it runs past the
        // visible area. RunsPastTheFoldConverter turns that value into the line's visibility.
        stepFoldMark.Bind(IsVisibleProperty, new Binding("ScrollBarMaximum")
        {
            Source = stepScroll,
            Converter = RunsPastTheFoldConverter.Instance,
        });
        foldPanel.Children.Add(stepFoldMark);

        // Progress
        var progress = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 16, 0, 16),
        };
        // Row 2 is shown only while Progress.IsActive.
        Grid.SetRow(progress, 2);
        progress.Bind(IsVisibleProperty, new Binding("Progress.IsActive"));
        screen.Children.Add(progress);

        // The track is 240 wide with a 1 border on each side, which leaves 238 inside. That inner
        // width is the ConverterParameter given for the fill below.
        var progressTrack = new Border
        {
            Width = 240,
            Height = 4,
            HorizontalAlignment = HorizontalAlignment.Left,
            BorderThickness = new Thickness(1),
            Background = Brushes.Transparent,
        };
        progressTrack.SetValue(Border.BorderBrushProperty, Res("Brush.Divider"));
        progress.Children.Add(progressTrack);

        var progressFill = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        progressFill.SetValue(Border.BackgroundProperty, Res("Brush.Accent"));
        // The fill is left-aligned inside the track, so its converted width grows from the left
        // edge.
        progressFill.Bind(WidthProperty, new Binding("Progress.Percent")
        {
            Converter = PercentWidthConverter.Instance,
            ConverterParameter = "238",
        });
        progressTrack.Child = progressFill;

        var progressStatus = ProgressLine();
        progressStatus.Bind(TextBlock.TextProperty, new Binding("Progress.Status"));
        progress.Children.Add(progressStatus);

        var progressDetail = ProgressLine();
        progressDetail.Bind(TextBlock.TextProperty, new Binding("Progress.Detail"));
        // The detail line is hidden while Progress.Detail is null, so no empty line takes up
        // spacing.
        progressDetail.Bind(IsVisibleProperty, new Binding("Progress.Detail") { Converter = ObjectConverters.IsNotNull });
        progress.Children.Add(progressDetail);

        // Toasts
        var toastRow = new Panel { Name = "PART_ToastRow" };
        scope.Register("PART_ToastRow", toastRow);
        Grid.SetRow(toastRow, 3);
        toastRow.Bind(IsVisibleProperty, new Binding("IsSetup"));
        screen.Children.Add(toastRow);

        var toasts = new ItemsControl
        {
            Name = "PART_Toasts",
            Margin = new Thickness(0, 16, 0, 12),
            ItemTemplate = new FuncDataTemplate<ToastViewModel>((toast, _) => BuildToast(toast)),
        };
        scope.Register("PART_Toasts", toasts);
        toasts.Bind(ItemsControl.ItemsSourceProperty, new Binding("Toasts.Items"));
        // Through the :empty pseudo-class the list hides itself when it has no toasts, so its
        // 16/12 margins leave no gap.
        toasts.Styles.Add(new Style(x => x.OfType<ItemsControl>().Name("PART_Toasts").Class(":empty"))
        {
            Setters = { new Setter(IsVisibleProperty, false) },
        });
        toastRow.Children.Add(toasts);

        // Footer
        var footerBar = new Border { Name = "PART_FooterBar" };
        scope.Register("PART_FooterBar", footerBar);
        Grid.SetRow(footerBar, 4);
        footerBar.Bind(IsVisibleProperty, new Binding("Navigation.ShowsFooter"));
        footerBar.Bind(MarginProperty, new Binding("FooterMargin"));
        footerBar.Bind(MinHeightProperty, new Binding("FooterMinHeight"));
        footerBar.SetValue(Border.BorderBrushProperty, Res("Brush.Divider"));
        footerBar.Bind(Border.BorderThicknessProperty, new Binding("FooterBorderThickness"));
        footerBar.SetValue(Border.BackgroundProperty, Res("Brush.Ground"));
        screen.Children.Add(footerBar);

        // The footer holds three children in this order: the action row, the notes block and the
        // back/forward actions. Its setup class is what the setup-scoped footer rules above match.
        var footer = new WizardFooterPanel
        {
            Name = "PART_Footer",
            VerticalAlignment = VerticalAlignment.Center,
        };
        scope.Register("PART_Footer", footer);
        footer.BindClass("setup", new Binding("IsSetup"), null);
        footer.SetValue(Panel.BackgroundProperty, Res("Brush.Ground"));
        footerBar.Child = footer;

        var footerRow = FooterRow();
        footer.Children.Add(footerRow);

        // When FooterChoice is null, the fallbacks leave the box with no items, no selection (-1)
        // and hidden. The TwoWay selection writes the user's pick back to
        // FooterChoice.SelectedIndex.
        var footerChoice = new ComboBox
        {
            Name = "PART_FooterChoice",
            VerticalAlignment = VerticalAlignment.Center,
        };
        scope.Register("PART_FooterChoice", footerChoice);
        footerChoice.Bind(ItemsControl.ItemsSourceProperty, new Binding("FooterChoice.Options") { FallbackValue = null });
        footerChoice.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("FooterChoice.SelectedIndex")
        {
            Mode = BindingMode.TwoWay,
            FallbackValue = -1,
        });
        footerChoice.Bind(IsVisibleProperty, new Binding("FooterChoice.IsVisible") { FallbackValue = false });
        // If FooterChoice is null, the box's accessible name falls back to "Choice".
        footerChoice.Bind(AutomationProperties.NameProperty, new Binding("FooterChoice.Label") { FallbackValue = "Choice" });
        footerRow.Children.Add(footerChoice);

        // The quiet action's held-reason line depends on three inputs, in this order: its own held
        // reason, the footer action's held reason and the navigation's blocked reason.
        footerRow.Children.Add(FooterActionGroup(scope, "QuietAction", "PART_FooterQuietAction", "FooterQuietActionHeldReasonLine",
            new Binding("QuietAction.HeldReason"),
            new Binding("FooterAction.HeldReason"),
            new Binding("Navigation.NextBlockedReason")));

        // The main footer action uses the same builder. Its held-reason line takes two inputs: its
        // own held reason and the navigation's blocked reason.
        footerRow.Children.Add(FooterActionGroup(scope, "FooterAction", "PART_FooterAction", "FooterActionHeldReasonLine",
            new Binding("FooterAction.HeldReason"),
            new Binding("Navigation.NextBlockedReason")));

        var footNotes = new DockPanel
        {
            Name = "PART_FootNotes",
            VerticalAlignment = VerticalAlignment.Center,
        };
        scope.Register("PART_FootNotes", footNotes);
        footer.Children.Add(footNotes);

        // The icon column is docked left and shown only in setup mode. The note lines fill the
        // rest of the dock panel.
        var reasonCell = new Panel { VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(reasonCell, Dock.Left);
        reasonCell.Bind(IsVisibleProperty, new Binding("IsSetup"));
        footNotes.Children.Add(reasonCell);

        var reasonIcon = new Path
        {
            Name = "PART_FootReasonIcon",
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 2, 8, 2),
            Stretch = Stretch.None,
        };
        scope.Register("PART_FootReasonIcon", reasonIcon);
        reasonIcon.SetValue(Path.DataProperty, Res("Icon.About"));
        reasonIcon.SetValue(Shape.FillProperty, Res("Brush.Ink.Advice"));
        // Or over four null checks: the icon appears when at least one of the four notes below has
        // text, and hides when all four are null.
        reasonIcon.Bind(IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.Or,
            Bindings =
            {
                new Binding("Navigation.NextBlockedReason") { Converter = ObjectConverters.IsNotNull },
                new Binding("BackHeldReason") { Converter = ObjectConverters.IsNotNull },
                new Binding("Recommendation") { Converter = ObjectConverters.IsNotNull },
                new Binding("ForwardNote") { Converter = ObjectConverters.IsNotNull },
            },
        });
        reasonCell.Children.Add(reasonIcon);

        var noteLines = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        footNotes.Children.Add(noteLines);

        // Each note line hides itself while its text is null, so only the notes that apply take up
        // room.
        noteLines.Children.Add(FootNote(scope, "NextBlockedReasonLine", "Navigation.NextBlockedReason"));
        noteLines.Children.Add(FootNote(scope, "BackHeldReasonLine", "BackHeldReason"));
        noteLines.Children.Add(FootNote(scope, "FooterRecommendationLine", "Recommendation"));

        var forwardNote = FootNote(scope, "ForwardNoteLine", "ForwardNote");
        // The forward note is also shown as a tooltip on its own line.
        forwardNote.Bind(ToolTip.TipProperty, new Binding("ForwardNote"));
        noteLines.Children.Add(forwardNote);

        var footActions = new StackPanel
        {
            Name = "PART_FootActions",
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        scope.Register("PART_FootActions", footActions);
        footer.Children.Add(footActions);

        // The tooltip sits on a wrapping Border, not on the button. By default Avalonia shows no
        // tooltip on a disabled control, so this lets the reason appear while the command keeps
        // the button disabled. The same pattern is used for the other footer buttons.
        var backCell = new Border();
        backCell.Bind(ToolTip.TipProperty, new Binding("Navigation.BackToolTip"));
        backCell.Bind(IsVisibleProperty, new Binding("ShowsBackButton"));
        footActions.Children.Add(backCell);

        var backButton = new Button { Name = "BackButton", Content = "Back" };
        scope.Register("BackButton", backButton);
        backButton.Bind(Button.CommandProperty, new Binding("Navigation.GoBackCommand"));
        backCell.Child = backButton;

        // A second Back button. Both run Navigation.GoBackCommand. ShowsBackButton and
        // ShowsPairedBack decide which cell appears, and the paired button also needs
        // Navigation.CanGoBackBesideForward.
        var pairedBackCell = new Border();
        pairedBackCell.Bind(ToolTip.TipProperty, new Binding("Navigation.BackToolTip"));
        pairedBackCell.Bind(IsVisibleProperty, new Binding("ShowsPairedBack"));
        footActions.Children.Add(pairedBackCell);

        var pairedBackButton = new Button { Name = "BackBesideForwardButton", Content = "Back" };
        scope.Register("BackBesideForwardButton", pairedBackButton);
        pairedBackButton.Bind(Button.CommandProperty, new Binding("Navigation.GoBackCommand"));
        pairedBackButton.Bind(IsVisibleProperty, new Binding("Navigation.CanGoBackBesideForward"));
        pairedBackCell.Child = pairedBackButton;

        // The forward cell's tooltip shows the navigation's blocked reason, the same text as the
        // first note line.
        var forwardCell = new Border();
        forwardCell.Bind(ToolTip.TipProperty, new Binding("Navigation.NextBlockedReason"));
        footActions.Children.Add(forwardCell);

        var forwardButton = new Button { Name = "ForwardButton" };
        scope.Register("ForwardButton", forwardButton);
        // The forward button takes the primary class only while IsForwardPrimary is true. Its
        // label comes from Navigation.ForwardLabel.
        forwardButton.BindClass("primary", new Binding("IsForwardPrimary"), null);
        forwardButton.Bind(ContentControl.ContentProperty, new Binding("Navigation.ForwardLabel"));
        forwardButton.Bind(Button.CommandProperty, new Binding("Navigation.GoForwardCommand"));
        forwardCell.Child = forwardButton;

        // The scope is attached first and then completed. After Complete it accepts no more
        // registrations, so this must stay the final step.
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Looks the key up in the application's resources, not in this control's tree. It yields null
    /// when there is no current application or the key is not found.
    /// </summary>
    private static object? Res(string key) =>
        Application.Current is { } app && app.TryFindResource(key, out var value) ? value : null;

    /// <summary>
    /// Builds one small monospaced, low-ink line. The caller binds its text.
    /// </summary>
    private static TextBlock ProgressLine()
    {
        var line = new TextBlock();
        line.SetValue(TextBlock.FontFamilyProperty, Res("Font.Mono"));
        line.SetValue(TextBlock.FontSizeProperty, Res("Type.Body"));
        line.SetValue(TextBlock.ForegroundProperty, Res("Brush.Ink.Low"));
        return line;
    }

    /// <summary>
    /// Each call returns a new horizontal row with spacing 8. It is used both for the footer's
    /// action row and for each action group.
    /// </summary>
    private static StackPanel FooterRow() => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        VerticalAlignment = VerticalAlignment.Center,
    };

    // A footer action: the button inside a tooltip cell, then its held-reason line.
    private static StackPanel FooterActionGroup(NameScope scope, string source, string buttonName, string reasonName, params Binding[] heldNoteInputs)
    {
        // The whole group hides when source.IsVisible is false or cannot be resolved, because the
        // fallback is false.
        var group = FooterRow();
        group.Bind(IsVisibleProperty, new Binding(source + ".IsVisible") { FallbackValue = false });

        var cell = new Border();
        cell.Bind(ToolTip.TipProperty, new Binding(source + ".HeldReason"));
        group.Children.Add(cell);

        // The label and command fall back to null when the source object is missing.
        var button = new Button
        {
            Name = buttonName,
            VerticalAlignment = VerticalAlignment.Center,
        };
        scope.Register(buttonName, button);
        button.BindClass("primary", new Binding(source + ".IsPrimary") { FallbackValue = false }, null);
        button.Bind(ContentControl.ContentProperty, new Binding(source + ".Label") { FallbackValue = null });
        button.Bind(Button.CommandProperty, new Binding(source + ".Command") { FallbackValue = null });
        cell.Child = button;

        // The held reason wraps within 280 beside the button. Its visibility depends on the
        // converter result below, not on its own text.
        var reasonLine = new TextBlock
        {
            Name = reasonName,
            MaxWidth = 280,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        scope.Register(reasonName, reasonLine);
        reasonLine.Bind(TextBlock.TextProperty, new Binding(source + ".HeldReason"));
        reasonLine.SetValue(TextBlock.FontFamilyProperty, Res("Font.Body"));
        reasonLine.SetValue(TextBlock.FontSizeProperty, Res("Type.Body"));
        reasonLine.SetValue(TextBlock.ForegroundProperty, Res("Brush.Ink.Low"));
        // The inputs are added in the order the caller passed them, which is the order in which
        // FooterHeldNoteConverter receives their values.
        var heldNote = new MultiBinding { Converter = FooterHeldNoteConverter.Instance };
        foreach (var input in heldNoteInputs)
        {
            heldNote.Bindings.Add(input);
        }
        reasonLine.Bind(IsVisibleProperty, heldNote);
        group.Children.Add(reasonLine);

        return group;
    }

    /// <summary>
    /// Builds one foot note bound to path. The footerNote class brings in the width and alignment
    /// rules at the top, for example right-aligned at 420 by default and left-aligned at 640 in
    /// setup mode.
    /// </summary>
    private static TextBlock FootNote(NameScope scope, string name, string path)
    {
        var note = new TextBlock
        {
            Name = name,
            LineHeight = 20,
            TextWrapping = TextWrapping.Wrap,
        };
        scope.Register(name, note);
        note.Classes.Add("footerNote");
        note.Bind(TextBlock.TextProperty, new Binding(path));
        note.Bind(IsVisibleProperty, new Binding(path) { Converter = ObjectConverters.IsNotNull });
        note.SetValue(TextBlock.FontFamilyProperty, Res("Font.Body"));
        note.SetValue(TextBlock.FontSizeProperty, Res("Type.Body"));
        note.SetValue(TextBlock.ForegroundProperty, Res("Brush.Ink.Low"));
        return note;
    }
}
