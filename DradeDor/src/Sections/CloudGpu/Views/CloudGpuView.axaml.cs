/*
 * Builds the whole Cloud GPU pane in code and gives it to a scroll viewer as its content. Every
 * section takes its text, commands and visibility from bindings on the inherited DataContext, so
 * the view holds no state beyond its name scope. InitializeComponent makes a fresh scope, the
 * Build methods register their controls through Named, and the scope is attached and completed
 * only after every section exists. AddStyles runs first: its selectors match classes and names as
 * the controls attach. A width query on the column moves the credits and account cards from side
 * by side into one stacked column.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using DradeDor.Controls;
using DradeDor.Themes;
using Path = Avalonia.Controls.Shapes.Path;

namespace DradeDor.Sections.CloudGpu.Views;

// Intros the pane, holds the platform explainer and the provider choice, and shows
// the Calletec Cloud sign-in, credits and account cards, job tiers and run status.
public partial class CloudGpuView : UserControl
{
    /// <summary>
    /// The scope that every Named call registers into; InitializeComponent replaces it on each run
    /// so a repeat call does not register the same names twice into one scope.
    /// </summary>
    private NameScope _names = new();

    /// <summary>
    /// Order matters here: styles go in before any section, sections stack top to bottom as added,
    /// and the status view comes last. The column gets the container name CloudGpuColumn with width
    /// sizing, which the narrow query in AddStyles names. The scope is attached and completed only
    /// at the end, because Avalonia refuses registrations once a scope is complete.
    /// </summary>
    private void InitializeComponent()
    {
        _names = new NameScope();
        Named(this, "CloudGpuRoot");

        AddStyles();

        var column = Named(new StackPanel { Spacing = 24 }, "CloudGpuColumn");
        Container.SetName(column, "CloudGpuColumn");
        Container.SetSizing(column, ContainerSizing.Width);
        column.Children.Add(BuildIntro());
        column.Children.Add(BuildExplainer());
        column.Children.Add(BuildSignIn());
        column.Children.Add(BuildNotAvailable());
        column.Children.Add(BuildCards());
        column.Children.Add(BuildJobs());

        var status = Named(new CloudGpuStatusView(), "StatusSection");
        status.Bind(Visual.IsVisibleProperty, new Binding("ShowStatus"));
        column.Children.Add(status);

        var page = Named(new ScrollViewer
        {
            Background = Brushes.Transparent,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = new PageColumn { Child = column },
        }, "CloudGpuPage");
        page.Classes.Add("page");
        Content = page;

        NameScope.SetNameScope(this, _names);
        _names.Complete();
    }

    /// <summary>
    /// Sets the element's Name and registers it under the same string, then returns it so callers
    /// can build and register in one expression. Each name may appear once per run, which is why
    /// the two cloud run readouts use different names.
    /// </summary>
    private T Named<T>(T element, string name) where T : StyledElement
    {
        element.Name = name;
        _names.Register(name, element);
        return element;
    }

    /// <summary>
    /// Returns a dynamic resource reference, used both as a setter value and as a Bind source, so a
    /// value follows the resource when a theme replaces it.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new(key);

    /// <summary>
    /// Calls TextScaledExtension.ProvideValue without a service provider; the result may be a
    /// binding or a plain value, and callers must handle both.
    /// </summary>
    private static object Scaled(string size) => new TextScaledExtension(size).ProvideValue(null!);

    /// <summary>
    /// Creates a Style from the selector and adds the setters in the order given.
    /// </summary>
    private static Style StyleFor(Func<Selector?, Selector> selector, params SetterBase[] setters)
    {
        var style = new Style(selector);
        foreach (var setter in setters)
        {
            style.Setters.Add(setter);
        }
        return style;
    }

    /// <summary>
    /// The note style sets no foreground, so each note text takes the theme's note brush (the one
    /// TextBlock.note is drawn in) through this binding.
    /// </summary>
    private static DynamicResourceExtension NoteForeground() => Resource("Brush.Ink.Advice");

    /// <summary>
    /// Styles on this control reach every descendant. Grid positions for the cards are set here
    /// rather than as local values, because a local value would outrank the narrow query's setters.
    /// </summary>
    private void AddStyles()
    {
        // Body text that wraps and stays left aligned; its color comes from NoteForeground.
        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("note"),
            new Setter(TextBlock.FontFamilyProperty, Resource("Font.Body")),
            new Setter(TextBlock.FontSizeProperty, Resource("Type.Body")),
            new Setter(TextBlock.LineHeightProperty, 20d),
            new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left)));

        // Small wrapping text in the faint ink color, used for the credit state, training, readout
        // and held lines.
        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("caption"),
            new Setter(TextBlock.FontFamilyProperty, Resource("Font.Body")),
            new Setter(TextBlock.FontSizeProperty, Resource("Type.Caption")),
            new Setter(TextBlock.LineHeightProperty, 16d),
            new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            new Setter(TextBlock.ForegroundProperty, Resource("Brush.Ink.Faint"))));

        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("groupLabel"),
            new Setter(TextBlock.FontFamilyProperty, Resource("Font.Body")),
            new Setter(TextBlock.FontSizeProperty, Resource("Type.BodyStrong")),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            new Setter(TextBlock.LineHeightProperty, 20d),
            new Setter(TextBlock.ForegroundProperty, Resource("Brush.Ink.High"))));

        // The large credit number; the fixed 52 line height keeps it level with the smaller credit
        // word beside it.
        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("creditFigure"),
            new Setter(TextBlock.FontFamilyProperty, Resource("Font.Body")),
            new Setter(TextBlock.FontSizeProperty, Resource("Type.TitleLarge")),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            new Setter(TextBlock.LineHeightProperty, 52d),
            new Setter(TextBlock.ForegroundProperty, Resource("Brush.Ink.High"))));

        // Bottom alignment with a 6 bottom margin lowers the credit word to sit near the foot of
        // the large figure in the horizontal figure line.
        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("creditWord"),
            new Setter(TextBlock.FontFamilyProperty, Resource("Font.Body")),
            new Setter(TextBlock.FontSizeProperty, Resource("Type.BodyLarge")),
            new Setter(TextBlock.LineHeightProperty, 24d),
            new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 6)),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Bottom),
            new Setter(TextBlock.ForegroundProperty, Resource("Brush.Ink.Low"))));

        // By default the dot is a hollow 8 by 8 circle drawn only by its stroke.
        Styles.Add(StyleFor(x => x.OfType<Ellipse>().Class("stateDot"),
            new Setter(Layoutable.WidthProperty, 8d),
            new Setter(Layoutable.HeightProperty, 8d),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            new Setter(Shape.StrokeProperty, Resource("Brush.Ink.Low")),
            new Setter(Shape.StrokeThicknessProperty, 1d)));

        // Needs both classes; the dot gets on from IsCalletecCloudOn, and then fill and stroke
        // both take the good signal color.
        Styles.Add(StyleFor(x => x.OfType<Ellipse>().Class("stateDot").Class("on"),
            new Setter(Shape.FillProperty, Resource("Brush.Signal.Good")),
            new Setter(Shape.StrokeProperty, Resource("Brush.Signal.Good"))));

        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("stateWord"),
            new Setter(TextBlock.FontFamilyProperty, Resource("Font.Body")),
            new Setter(TextBlock.FontSizeProperty, Resource("Type.Body")),
            new Setter(TextBlock.LineHeightProperty, 20d),
            new Setter(TextBlock.ForegroundProperty, Resource("Brush.Ink.Low"))));

        // Only AccountStateOn carries the on class, so only the On word turns green.
        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("stateWord").Class("on"),
            new Setter(TextBlock.ForegroundProperty, Resource("Brush.Signal.Good"))));

        // Gives the credits and account cards a shared 168 minimum height in the wide layout; the
        // narrow query resets it to 0.
        Styles.Add(StyleFor(x => x.OfType<Border>().Class("cloudCard"),
            new Setter(Layoutable.MinHeightProperty, 168d)));

        // Credits card sits top left; column 1 of the grid is the 8 wide gap.
        Styles.Add(StyleFor(x => x.OfType<Grid>().Name("CalletecCloudCards").Child().OfType<Border>().Name("CreditsCard"),
            new Setter(Grid.RowProperty, 0),
            new Setter(Grid.ColumnProperty, 0)));

        // The buy outcome bar goes in row 1 under the credits card, 8 below it.
        Styles.Add(StyleFor(x => x.OfType<Grid>().Name("CalletecCloudCards").Child().OfType<MessageBar>().Name("BuyCreditsOutcome"),
            new Setter(Grid.RowProperty, 1),
            new Setter(Grid.ColumnProperty, 0),
            new Setter(Layoutable.MarginProperty, new Thickness(0, 8, 0, 0))));

        // The account card takes the right star column in row 0, beside the credits card.
        Styles.Add(StyleFor(x => x.OfType<Grid>().Name("CalletecCloudCards").Child().OfType<Border>().Name("AccountCard"),
            new Setter(Grid.RowProperty, 0),
            new Setter(Grid.ColumnProperty, 2)));

        // The single class is set when the provider is not Calletec Cloud; the credits card is
        // hidden then, so the account card moves to column 0.
        Styles.Add(StyleFor(x => x.OfType<Grid>().Name("CalletecCloudCards").Class("single").Child().OfType<Border>().Name("AccountCard"),
            new Setter(Grid.ColumnProperty, 0)));

        // The 60 left margin applies in the wide layout; the narrow query cuts it to 16.
        Styles.Add(StyleFor(x => x.OfType<CalletecCloudTierPickerView>().Name("CalletecCloudTierPicker"),
            new Setter(Layoutable.MarginProperty, new Thickness(60, 4, 16, 4))));

        // Styles in this query apply only while the CloudGpuColumn container is at most 799 wide,
        // so at 800 and above the wide layout holds.
        var narrow = new TextScaledQuery { Name = "CloudGpuColumn", MaxWidth = 799 };
        narrow.Children.Add(StyleFor(x => x.OfType<Border>().Class("cloudCard"),
            new Setter(Layoutable.MinHeightProperty, 0d)));
        // In the narrow layout the credits card alone keeps a minimum height, from Scaled with the
        // size string 214.
        narrow.Children.Add(StyleFor(x => x.OfType<Grid>().Name("CalletecCloudCards").Child().OfType<Border>().Name("CreditsCard"),
            new Setter(Layoutable.MinHeightProperty, Scaled("214"))));
        narrow.Children.Add(StyleFor(x => x.OfType<CalletecCloudTierPickerView>().Name("CalletecCloudTierPicker"),
            new Setter(Layoutable.MarginProperty, new Thickness(16, 4, 16, 4))));
        // A span of 3 covers both star columns and the gap, so the card uses the full width.
        narrow.Children.Add(StyleFor(x => x.OfType<Grid>().Name("CalletecCloudCards").Child().OfType<Border>().Name("CreditsCard"),
            new Setter(Grid.ColumnSpanProperty, 3)));
        narrow.Children.Add(StyleFor(x => x.OfType<Grid>().Name("CalletecCloudCards").Child().OfType<MessageBar>().Name("BuyCreditsOutcome"),
            new Setter(Grid.ColumnSpanProperty, 3)));
        // The account card drops to row 2, under the outcome bar, spans the full width and keeps
        // an 8 gap above.
        narrow.Children.Add(StyleFor(x => x.OfType<Grid>().Name("CalletecCloudCards").Child().OfType<Border>().Name("AccountCard"),
            new Setter(Grid.RowProperty, 2),
            new Setter(Grid.ColumnProperty, 0),
            new Setter(Grid.ColumnSpanProperty, 3),
            new Setter(Layoutable.MarginProperty, new Thickness(0, 8, 0, 0))));
        // Added after the previous style, so on single grids its zero margin wins: no credits card
        // sits above the account card then.
        narrow.Children.Add(StyleFor(x => x.OfType<Grid>().Name("CalletecCloudCards").Class("single").Child().OfType<Border>().Name("AccountCard"),
            new Setter(Layoutable.MarginProperty, new Thickness(0))));
        Styles.Add(narrow);
    }

    /// <summary>
    /// The intro block, shown while ShowIntro is true, caps its width at 640 and holds the bound
    /// intro line plus a fixed caption about credits.
    /// </summary>
    private Control BuildIntro()
    {
        var intro = Named(new StackPanel
        {
            MaxWidth = 640,
            HorizontalAlignment = HorizontalAlignment.Left,
            Spacing = 8,
        }, "CloudGpuIntro");
        intro.Bind(Visual.IsVisibleProperty, new Binding("ShowIntro"));

        var introLine = Named(new TextBlock(), "CloudGpuIntroLine");
        introLine.Classes.Add("note");
        introLine.Bind(TextBlock.TextProperty, new Binding("IntroLine"));
        introLine.Bind(TextBlock.ForegroundProperty, NoteForeground());
        intro.Children.Add(introLine);

        // Fixed text, not bound, so it reads the same whatever the view model state.
        var creditsNotPass = Named(new TextBlock
        {
            Text = "A Calletec Cloud run needs credits only, not a pass. A pass adds features on this computer.",
        }, "CreditsNotPass");
        creditsNotPass.Classes.Add("caption");
        intro.Children.Add(creditsNotPass);

        return intro;
    }

    /// <summary>
    /// The platform note and provider choice share one unnamed panel, so ShowPlatformExplainer
    /// shows or hides both together.
    /// </summary>
    private Control BuildExplainer()
    {
        var explainer = new StackPanel { Spacing = 8 };
        explainer.Bind(Visual.IsVisibleProperty, new Binding("ShowPlatformExplainer"));

        var platformNote = new TextBlock
        {
            MaxWidth = 640,
            Text = "Calletec drives a GPU you rent in a cloud account you own. Keys for an owner account stay on this computer; Hostinger connects through OAuth in Settings. Calletec never hosts or resells compute.",
        };
        platformNote.Classes.Add("note");
        platformNote.Bind(TextBlock.ForegroundProperty, NoteForeground());
        explainer.Children.Add(platformNote);

        var providerChoice = Named(new CloudGpuProviderChoiceView(), "ProviderChoiceSection");
        // The provider choice view gets the ProviderChoice object as its DataContext, not this
        // view's model.
        providerChoice.Bind(DataContextProperty, new Binding("ProviderChoice"));
        explainer.Children.Add(providerChoice);

        return explainer;
    }

    /// <summary>
    /// The sign-in section; its strip binds to the Account object, so the strip's own bindings
    /// resolve against that account.
    /// </summary>
    private Control BuildSignIn()
    {
        var signIn = Named(new StackPanel { Spacing = 8 }, "CalletecCloudSignIn");
        signIn.Bind(Visual.IsVisibleProperty, new Binding("ShowCalletecCloudSignIn"));

        var strip = Named(new CalletecCloudSignInStripView
        {
            SendIsPrimary = true,
            AsCard = true,
        }, "CalletecCloudSignInStrip");
        strip.Bind(DataContextProperty, new Binding("Account"));
        signIn.Children.Add(strip);

        // Shows the same CloudRunReadout text as the readout inside the credits card, but under
        // its own flag, so the readout can show while the credits card is hidden.
        var readout = Named(new TextBlock(), "CloudRunReadoutSignedOut");
        readout.Classes.Add("note");
        readout.Bind(TextBlock.TextProperty, new Binding("CloudRunReadout"));
        readout.Bind(Visual.IsVisibleProperty, new Binding("ShowCloudRunReadoutSignedOut"));
        readout.Bind(TextBlock.ForegroundProperty, NoteForeground());
        signIn.Children.Add(readout);

        return signIn;
    }

    /// <summary>
    /// A card shown while IsCalletecCloudNotAvailable is true, with the reason text and turn-on and
    /// turn-off buttons.
    /// </summary>
    private Control BuildNotAvailable()
    {
        var card = Named(new Border(), "CalletecCloudNotAvailable");
        card.Classes.Add("Card");
        card.Bind(Visual.IsVisibleProperty, new Binding("IsCalletecCloudNotAvailable"));

        var body = new StackPanel { Margin = new Thickness(4), Spacing = 12 };
        card.Child = body;

        var heading = Named(new TextBlock { Text = "Calletec Cloud is not available" }, "CalletecCloudNotAvailableHeading");
        heading.Classes.Add("groupLabel");
        body.Children.Add(heading);

        var reason = Named(new TextBlock(), "CalletecCloudNotAvailableBody");
        reason.Classes.Add("note");
        reason.Bind(TextBlock.TextProperty, new Binding("CalletecCloudNotAvailableText"));
        reason.Bind(TextBlock.ForegroundProperty, NoteForeground());
        body.Children.Add(reason);

        var turnOn = Named(new Button
        {
            Content = "Turn on Calletec Cloud",
            HorizontalAlignment = HorizontalAlignment.Left,
        }, "CalletecCloudNotAvailableAction");
        turnOn.Bind(Button.CommandProperty, new Binding("TurnOnCalletecCloudCommand"));
        // The FallbackValue of false keeps the button hidden when OptIn is null or lacks
        // CanTurnOn.
        turnOn.Bind(Visual.IsVisibleProperty, new Binding("CalletecCloudOptIn.CanTurnOn") { FallbackValue = false });
        body.Children.Add(turnOn);

        var turnOff = Named(new Button
        {
            Content = "Turn off Calletec Cloud",
            HorizontalAlignment = HorizontalAlignment.Left,
        }, "CalletecCloudNotAvailableTurnOff");
        turnOff.Bind(Button.CommandProperty, new Binding("TurnOffCalletecCloudCommand"));
        turnOff.Bind(Visual.IsVisibleProperty, new Binding("CanTurnOffCalletecCloud"));
        body.Children.Add(turnOff);

        return card;
    }

    /// <summary>
    /// The grid is "*,8,*" by three Auto rows; the children get no row or column here, because the
    /// styles in AddStyles place them. The single class is the negation of IsCalletecCloudProvider.
    /// </summary>
    private Control BuildCards()
    {
        var cards = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
        }, "CalletecCloudCards");
        cards.BindClass("single", new Binding("!IsCalletecCloudProvider"), null);
        cards.Bind(Visual.IsVisibleProperty, new Binding("ShowCalletecCloudCards"));

        cards.Children.Add(BuildCreditsCard());

        // Severity, message and visibility of the buy outcome all come from the view model.
        var outcome = Named(new MessageBar(), "BuyCreditsOutcome");
        outcome.Bind(MessageBar.SeverityProperty, new Binding("BuyCreditsOutcomeSeverity"));
        outcome.Bind(MessageBar.MessageProperty, new Binding("BuyCreditsOutcomeMessage"));
        outcome.Bind(Visual.IsVisibleProperty, new Binding("ShowBuyCreditsOutcome"));
        cards.Children.Add(outcome);

        cards.Children.Add(BuildAccountCard());

        return cards;
    }

    /// <summary>
    /// The credits card shows only for the Calletec Cloud provider. The action row is docked to the
    /// bottom and added first, and the body is added last, so the body fills the space left above
    /// the actions.
    /// </summary>
    private Control BuildCreditsCard()
    {
        var card = Named(new Border(), "CreditsCard");
        card.Classes.Add("Card");
        card.Classes.Add("cloudCard");
        card.Bind(Visual.IsVisibleProperty, new Binding("IsCalletecCloudProvider"));

        var dock = new DockPanel { Margin = new Thickness(4) };
        card.Child = dock;

        var acts = Named(new WrapPanel
        {
            Margin = new Thickness(0, 12, 0, 0),
            Orientation = Orientation.Horizontal,
            ItemSpacing = 8,
            LineSpacing = 8,
        }, "CreditsActs");
        DockPanel.SetDock(acts, Dock.Bottom);
        acts.Bind(Visual.IsVisibleProperty, new Binding("ShowCreditsActions"));
        dock.Children.Add(acts);

        var buy = Named(new Button(), "BuyCredits");
        // The primary class follows BuyCreditsIsPrimary, so the button's emphasis changes with the
        // view model.
        buy.BindClass("primary", new Binding("BuyCreditsIsPrimary"), null);
        buy.Bind(Button.CommandProperty, new Binding("BuyCreditsCommand"));
        buy.Bind(Visual.IsVisibleProperty, new Binding("CanBuyCredits"));
        // The content is a panel of text and icon, so the accessible name is set on the button
        // itself.
        AutomationProperties.SetName(buy, "Buy credits");
        AutomationProperties.SetHelpText(buy, "Opens the Calletec Cloud checkout in your browser. You pay there, not in Calletec.");

        var buyContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buyContent.Children.Add(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Text = "Buy credits",
        });
        // A fixed 16 by 16 canvas holds the icon path, which has no size of its own.
        var iconCanvas = new Canvas
        {
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var openIcon = new Path();
        openIcon.Bind(Path.DataProperty, Resource("Icon.Open"));
        // The icon is filled with the nearest ancestor button's Foreground, so it keeps the same
        // color as the button text through its visual states.
        openIcon.Bind(Shape.FillProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) },
        });
        iconCanvas.Children.Add(openIcon);
        buyContent.Children.Add(iconCanvas);
        buy.Content = buyContent;
        acts.Children.Add(buy);

        // Shown only while Credit.CanRetry is true.
        var retry = Named(new Button { Content = "Try again" }, "RetryCredit");
        retry.Bind(Button.CommandProperty, new Binding("RetryCreditCommand"));
        retry.Bind(Visual.IsVisibleProperty, new Binding("Credit.CanRetry"));
        AutomationProperties.SetHelpText(retry, "Reads your credit again.");
        acts.Children.Add(retry);

        var body = new StackPanel { Spacing = 4 };
        dock.Children.Add(body);

        var label = new TextBlock { Text = "Credits" };
        label.Classes.Add("groupLabel");
        body.Children.Add(label);

        var figureLine = Named(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 8, 0, 4),
        }, "CreditsFigureLine");
        // The figure and the word beside it show or hide together through ShowCreditFigure.
        figureLine.Bind(Visual.IsVisibleProperty, new Binding("ShowCreditFigure"));
        body.Children.Add(figureLine);

        var figure = Named(new TextBlock(), "CreditsFigure");
        figure.Classes.Add("creditFigure");
        figure.Bind(TextBlock.TextProperty, new Binding("Credit.Figure"));
        figureLine.Children.Add(figure);

        var word = Named(new TextBlock(), "CreditsWord");
        word.Classes.Add("creditWord");
        word.Bind(TextBlock.TextProperty, new Binding("CreditWord"));
        figureLine.Children.Add(word);

        var stateLine = Named(new TextBlock(), "Credit.Line");
        stateLine.Classes.Add("caption");
        stateLine.Bind(TextBlock.TextProperty, new Binding("Credit.Line"));
        // The state line is hidden while Credit.StateLine is null or empty, so an empty line takes
        // no space.
        stateLine.Bind(Visual.IsVisibleProperty, new Binding("Credit.Line") { Converter = StringConverters.IsNotNullOrEmpty });
        body.Children.Add(stateLine);

        // A Panel stacks its children in one cell, so the training line and the readout overlap in
        // this slot; the minimum height holds one caption line open when both are hidden, so the
        // card does not jump.
        var captionSlot = Named(new Panel(), "CreditsCaptionSlot");
        var minHeight = Scaled("16");
        // Scaled may return a binding or a plain value; a binding is bound, and anything else is
        // set directly.
        if (minHeight is BindingBase minHeightBinding)
        {
            captionSlot.Bind(Layoutable.MinHeightProperty, minHeightBinding);
        }
        else
        {
            captionSlot.SetValue(Layoutable.MinHeightProperty, minHeight);
        }
        // Raw keeps the bare panel out of the automation control and content views.
        AutomationProperties.SetAccessibilityView(captionSlot, AccessibilityView.Raw);
        body.Children.Add(captionSlot);

        var trainingLine = Named(new TextBlock(), "CreditsTrainingLine");
        trainingLine.Classes.Add("caption");
        trainingLine.Bind(TextBlock.TextProperty, new Binding("TrainingLine"));
        trainingLine.Bind(Visual.IsVisibleProperty, new Binding("ShowTrainingLine"));
        captionSlot.Children.Add(trainingLine);

        var readout = Named(new TextBlock(), "CloudRunReadout");
        readout.Classes.Add("caption");
        readout.Bind(TextBlock.TextProperty, new Binding("CloudRunReadout"));
        readout.Bind(Visual.IsVisibleProperty, new Binding("ShowCloudRunReadout"));
        captionSlot.Children.Add(readout);

        // The held line sits below the slot, on its own flag, so it can show alongside the
        // training line or the readout.
        var heldLine = Named(new TextBlock(), "CreditsHeldLine");
        heldLine.Classes.Add("caption");
        heldLine.Bind(TextBlock.TextProperty, new Binding("HeldLine"));
        heldLine.Bind(Visual.IsVisibleProperty, new Binding("ShowHeldLine"));
        body.Children.Add(heldLine);

        return card;
    }

    /// <summary>
    /// The account card has no visibility binding of its own; it shows or hides with the cards
    /// grid. Its actions dock to the bottom as in the credits card.
    /// </summary>
    private Control BuildAccountCard()
    {
        var card = Named(new Border(), "AccountCard");
        card.Classes.Add("Card");
        card.Classes.Add("cloudCard");

        var dock = new DockPanel { Margin = new Thickness(4) };
        card.Child = dock;

        var acts = Named(new WrapPanel
        {
            Margin = new Thickness(0, 12, 0, 0),
            Orientation = Orientation.Horizontal,
            ItemSpacing = 8,
            LineSpacing = 8,
        }, "AccountActs");
        DockPanel.SetDock(acts, Dock.Bottom);
        dock.Children.Add(acts);

        var turnOn = Named(new Button(), "TurnOnCalletecCloud");
        turnOn.BindClass("primary", new Binding("TurnOnIsPrimary"), null);
        turnOn.Content = "Turn on Calletec Cloud";
        // Commands come through OptIn; the null fallback leaves the button with no command when
        // OptIn is missing.
        turnOn.Bind(Button.CommandProperty, new Binding("CalletecCloudOptIn.TurnOnCommand") { FallbackValue = null });
        turnOn.Bind(Visual.IsVisibleProperty, new Binding("CanTurnOnCalletecCloud"));
        acts.Children.Add(turnOn);

        var turnOff = Named(new Button { Content = "Turn off Calletec Cloud" }, "TurnOffCalletecCloud");
        turnOff.Bind(Button.CommandProperty, new Binding("CalletecCloudOptIn.TurnOffCommand") { FallbackValue = null });
        turnOff.Bind(Visual.IsVisibleProperty, new Binding("ShowTurnOffCalletecCloud"));
        acts.Children.Add(turnOff);

        // A quiet button, shown only while IsSignedIn is true; its command comes from the Account
        // object.
        var signOut = Named(new Button(), "SignOut");
        signOut.Classes.Add("quiet");
        signOut.Content = "Sign out";
        signOut.Bind(Button.CommandProperty, new Binding("Account.SignOutCommand") { FallbackValue = null });
        signOut.Bind(Visual.IsVisibleProperty, new Binding("IsSignedIn"));
        AutomationProperties.SetHelpText(signOut, "Removes your Calletec Cloud sign-in from this computer's credential store.");
        acts.Children.Add(signOut);

        var body = new StackPanel { Spacing = 12 };
        dock.Children.Add(body);

        var label = new TextBlock { Text = "Calletec Cloud" };
        label.Classes.Add("groupLabel");
        body.Children.Add(label);

        var state = Named(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }, "AccountState");
        body.Children.Add(state);

        // The dot gets the on class from IsCalletecCloudOn, the same flag that picks between the
        // two state words.
        var dot = new Ellipse();
        dot.Classes.Add("stateDot");
        dot.BindClass("on", new Binding("IsCalletecCloudOn"), null);
        state.Children.Add(dot);

        // The On word is fixed text, while the off word comes from AccountStateOffText; the
        // negated binding means exactly one of the two is visible.
        var stateOn = Named(new TextBlock(), "AccountStateOn");
        stateOn.Classes.Add("stateWord");
        stateOn.Classes.Add("on");
        stateOn.Bind(Visual.IsVisibleProperty, new Binding("IsCalletecCloudOn"));
        stateOn.Text = "On";
        state.Children.Add(stateOn);

        var stateOff = Named(new TextBlock(), "AccountStateOff");
        stateOff.Classes.Add("stateWord");
        stateOff.Bind(Visual.IsVisibleProperty, new Binding("!IsCalletecCloudOn"));
        stateOff.Bind(TextBlock.TextProperty, new Binding("AccountStateOffText"));
        state.Children.Add(stateOff);

        // The account line shows only while signed in.
        var accountLine = Named(new TextBlock(), "AccountLine");
        accountLine.Classes.Add("note");
        accountLine.Bind(TextBlock.TextProperty, new Binding("AccountLine"));
        accountLine.Bind(Visual.IsVisibleProperty, new Binding("IsSignedIn"));
        accountLine.Bind(TextBlock.ForegroundProperty, NoteForeground());
        body.Children.Add(accountLine);

        return card;
    }

    /// <summary>
    /// The jobs section shows only for the Calletec Cloud provider. It holds the placement view
    /// bound to OptIn and the tier picker, which shows under ShowTiers.
    /// </summary>
    private Control BuildJobs()
    {
        var jobs = Named(new StackPanel { Spacing = 8 }, "CalletecCloudJobs");
        jobs.Bind(Visual.IsVisibleProperty, new Binding("IsCalletecCloudProvider"));

        var heading = Named(new TextBlock { Text = "How your jobs run" }, "CalletecCloudJobsHeading");
        heading.Classes.Add("groupLabel");
        // The heading shows if either input is true. For example, with HasPlacement false and
        // ShowTiers true it is visible; with OptIn null the fallback counts as false.
        heading.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.Or,
            Bindings =
            {
                new Binding("CalletecCloudOptIn.HasPlacement") { FallbackValue = false },
                new Binding("ShowTiers"),
            },
        });
        jobs.Children.Add(heading);

        var body = new StackPanel { Spacing = 4 };
        jobs.Children.Add(body);

        var placement = Named(new CalletecCloudOptInView(), "CalletecCloudPlacement");
        placement.Bind(DataContextProperty, new Binding("CalletecCloudOptIn"));
        body.Children.Add(placement);

        // The settings row starts expanded so the tier picker shows at once, with its icon taken
        // from the Icon.Credit resource.
        var tierHost = Named(new SettingsRow
        {
            Title = "Cloud tiers",
            Subtitle = "Each job uses one tier. Prices come from Calletec Cloud.",
            IsExpanded = true,
        }, "CalletecCloudTierPickerHost");
        tierHost.Bind(SettingsRow.IconProperty, Resource("Icon.Credit"));
        tierHost.Bind(Visual.IsVisibleProperty, new Binding("ShowTiers"));

        // The picker's margin comes from the name-based styles in AddStyles, 60 on the left when
        // wide and 16 when narrow.
        var tierPicker = Named(new CalletecCloudTierPickerView { InRow = true }, "CalletecCloudTierPicker");
        tierPicker.Bind(DataContextProperty, new Binding("Tiers"));
        tierHost.Detail = tierPicker;
        body.Children.Add(tierHost);

        return jobs;
    }
}
