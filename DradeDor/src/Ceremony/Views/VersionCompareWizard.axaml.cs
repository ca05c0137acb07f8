/*
 * Builds the whole compare page in code: local styles, one tree of controls, and bindings to
 * properties and commands of the DataContext. Row 2 of the root grid holds three alternative
 * bodies (the pair, the tally and the no-pictures panel), each shown by its own boolean. The
 * brief, the notes and the footer sit around that row. The view keeps no choice state of its own:
 * a chosen side is shown by a "chosen" class toggled from a binding and by swapping a plain button
 * for a "primary" one. Every named control goes into one NameScope, which is attached and
 * completed only after the last control exists.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using DradeDor.Ceremony.Passage;
using DradeDor.Ceremony.Passage.Views;
using DradeDor.Controls;
namespace DradeDor.Ceremony.Views;
/// <summary>
/// The chooser walks face-to-face pairs of pictures, names one of them,
/// says neither, or stops, and the page ends on a tally of the choices.
/// Calletec keeps the most recent version when no pictures could be made.
/// </summary>
public partial class VersionCompareWizard : UserControl
{
    /// <summary>
    /// Returns null when there is no current Application; each value is looked up once while the
    /// layout is built, so the setters below keep the object found at that moment.
    /// </summary>
    private static object? Resource(string key) => Application.Current?.FindResource(key);

    /// <summary>
    /// Adds styles, the shared side template and all controls in one pass, and must run only once,
    /// because the name scope it fills is completed at its end. The order matters in two places:
    /// the template is built and stored before the side controls take it, and the scope is attached
    /// only after every Register call.
    /// </summary>
    private void BuildLayout()
    {
        // Names are gathered in a local scope and given to this control only at the end, so no
        // lookup can see a partly built tree.
        var names = new NameScope();

        // Large wrapping body text in high ink, used for the brief, the verdict and the
        // no-pictures messages.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("compare-body"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Resource("Font.Body")),
                new Setter(TextBlock.FontSizeProperty, Resource("Type.BodyLarge")),
                new Setter(TextBlock.LineHeightProperty, 26d),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Ink.High")),
            }
        });
        // Smaller, low-ink wrapping text for the secondary lines: tally labels, the tally note,
        // the stop note and the notes under the pair.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("compare-quiet"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Resource("Font.Body")),
                new Setter(TextBlock.FontSizeProperty, Resource("Type.Body")),
                new Setter(TextBlock.LineHeightProperty, 20d),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Ink.Low")),
            }
        });
        // Monospaced figures beside the tally bars; there is no line height or wrapping, so each
        // figure stays on one line.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("compare-progress"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Resource("Font.Mono")),
                new Setter(TextBlock.FontSizeProperty, Resource("Type.MonoSize")),
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Ink.High")),
            }
        });
        // Monospaced caption text in low ink, used for the detail line under the no-pictures
        // message.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("compare-leaf"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Resource("Font.Mono")),
                new Setter(TextBlock.FontSizeProperty, Resource("Type.Caption")),
                new Setter(TextBlock.LineHeightProperty, 18d),
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Ink.Low")),
            }
        });
        // ClipToBounds lets the rounded Border cut its content at its edge, so a picture can't
        // spill past the corners; layout rounding keeps the 1px edge on whole pixels.
        Styles.Add(new Style(x => x.OfType<Border>().Class("compare-frame"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("Brush.Surface")),
                new Setter(Border.BorderBrushProperty, Resource("Brush.Divider")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, Resource("Corner.Surface")),
                new Setter(Visual.ClipToBoundsProperty, true),
                new Setter(Layoutable.UseLayoutRoundingProperty, true),
            }
        });
        // Styles added later in the same collection win for the same property, so this
        // pointer-over brush replaces the divider brush only while the pointer is over the frame.
        Styles.Add(new Style(x => x.OfType<Border>().Class("compare-frame").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Resource("Brush.Ink.Low")),
            }
        });
        // Removes the button's padding, background and border and stretches its content, so
        // whatever the button holds fills it edge to edge.
        Styles.Add(new Style(x => x.OfType<Button>().Class("comparePicture"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
            }
        });
        // The ring is transparent by default, and it ignores hit tests, so clicks pass through it
        // to what lies beneath.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chosenRing"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Border.CornerRadiusProperty, Resource("Corner.Surface")),
                new Setter(InputElement.IsHitTestVisibleProperty, false),
            }
        });
        // The ring fills with the accent brush when any ContentControl ancestor carries "chosen",
        // or the class named by PendingClass; "chosen" is set on the two side controls by the
        // BindClass calls below.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<ContentControl>().Class("chosen").Descendant().OfType<Border>().Class("chosenRing"),
            x.OfType<ContentControl>().Class(PendingClass).Descendant().OfType<Border>().Class("chosenRing")))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("Brush.Accent")),
            }
        });
        // The tick panel is hidden by default and is shown only by the next style.
        Styles.Add(new Style(x => x.OfType<Panel>().Class("chosenTick"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, false),
            }
        });
        // The same two ancestor conditions as the ring, so the ring and the tick always appear and
        // disappear together.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<ContentControl>().Class("chosen").Descendant().OfType<Panel>().Class("chosenTick"),
            x.OfType<ContentControl>().Class(PendingClass).Descendant().OfType<Panel>().Class("chosenTick")))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, true),
            }
        });
        // Base look of a position dot: 8 by 8 and filled with the divider brush.
        Styles.Add(new Style(x => x.OfType<Ellipse>().Class("pairDot"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 8d),
                new Setter(Layoutable.HeightProperty, 8d),
                new Setter(Shape.FillProperty, Resource("Brush.Divider")),
            }
        });
        // An answered dot is filled with high ink.
        Styles.Add(new Style(x => x.OfType<Ellipse>().Class("pairDot").Class("answered"))
        {
            Setters =
            {
                new Setter(Shape.FillProperty, Resource("Brush.Ink.High")),
            }
        });
        // Added after the answered style, so a dot that carries both "answered" and "current" ends
        // up hollow: transparent fill with a 2px high-ink ring.
        Styles.Add(new Style(x => x.OfType<Ellipse>().Class("pairDot").Class("current"))
        {
            Setters =
            {
                new Setter(Shape.FillProperty, Brushes.Transparent),
                new Setter(Shape.StrokeProperty, Resource("Brush.Ink.High")),
                new Setter(Shape.StrokeThicknessProperty, 2d),
            }
        });
        // Keycap look. With MinWidth 20 and 4px side padding, a one-glyph cap such as "N" stays a
        // 20 by 20 square, while a long label such as "Backspace" widens the cap.
        Styles.Add(new Style(x => x.OfType<Border>().Class("key"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("Brush.Control.Fill")),
                new Setter(Border.BorderBrushProperty, Resource("Brush.Edge.Control.Faint")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, Resource("Corner.Control")),
                new Setter(Decorator.PaddingProperty, new Thickness(4, 0, 4, 0)),
                new Setter(Layoutable.MinWidthProperty, 20d),
                new Setter(Layoutable.HeightProperty, 20d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });
        // Child() matches only the TextBlock that is the direct child of a key Border, which is
        // the text each Key call below creates.
        Styles.Add(new Style(x => x.OfType<Border>().Class("key").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Resource("Font.Mono")),
                new Setter(TextBlock.FontSizeProperty, Resource("Type.Caption")),
                new Setter(TextBlock.LineHeightProperty, 16d),
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Ink.High")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });
        // The 12px right margin sets the gap between one hint group and the next; the caps
        // themselves sit only 2px apart, from the panel's spacing.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("keyWord"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Resource("Font.Body")),
                new Setter(TextBlock.FontSizeProperty, Resource("Type.Caption")),
                new Setter(TextBlock.LineHeightProperty, 16d),
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Ink.Low")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(2, 0, 12, 0)),
            }
        });

        // A single template object is made and shared by both sides. It is also stored in
        // Resources under "CompareSide", so lookups by that key reach the same object.
        var compareSide = BuildCompareSide();
        Resources.Add("CompareSide", compareSide);

        // The surface is the only content of this control, and everything else hangs from it.
        var surface = new Border { Name = "WizardSurface" };
        names.Register("WizardSurface", surface);
        Content = surface;
        surface[Border.BackgroundProperty] = Resource("Brush.Ground");
        // When IsOpen is false the whole page, footer included, is hidden.
        surface.Bind(IsVisibleProperty, new Binding("IsComparing"));
        // Binds the height to the viewport of the nearest ScrollViewer ancestor, so the page fills
        // exactly the visible area instead of growing with its content. With no such ancestor the
        // binding cannot resolve and the height stays automatic.
        surface.Bind(HeightProperty, new Binding("Viewport.Height")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ScrollViewer) }
        });
        surface.Padding = new Thickness(0, 0, 0, 8);

        // Row 2 is the star row and takes the height left over after the brief, the notes and the
        // footer; the width is capped at 1600.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
            MaxWidth = 1600,
        };
        surface.Child = root;

        // The brief above the pair.
        var pairBrief = new TextBlock
        {
            Name = "PairBrief",
            Classes = { "compare-body" },
            Margin = new Thickness(0, 0, 0, 12),
            MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Background = Brushes.Transparent,
        };
        // The brief is held to one line and trimmed with an ellipsis, and the tooltip below
        // carries the full text.
        names.Register("PairBrief", pairBrief);
        Grid.SetRow(pairBrief, 1);
        // Shown only while the walk is running, like the pair, the notes and the vote buttons.
        pairBrief.Bind(IsVisibleProperty, new Binding("IsPairViewShown"));
        pairBrief.Bind(TextBlock.TextProperty, new Binding("CurrentRow.Label"));
        pairBrief.Bind(ToolTip.TipProperty, new Binding("CurrentRow.Label"));
        root.Children.Add(pairBrief);

        // The pair itself, each side with its vote button beneath.
        var pairView = new Grid
        {
            Name = "PairView",
            ColumnDefinitions = new ColumnDefinitions("*,16,*"),
            RowDefinitions = new RowDefinitions("*,8,Auto"),
        };
        // The columns are two equal halves with a 16px gutter between them. The rows are picture,
        // an 8px gap, then the vote buttons.
        names.Register("PairView", pairView);
        Grid.SetRow(pairView, 2);
        pairView.Bind(IsVisibleProperty, new Binding("IsPairViewShown"));
        root.Children.Add(pairView);

        // The left box hugs the right edge of its half and the right box hugs the left edge of its
        // half, so pictures narrower than their halves meet at the gutter.
        var leftBox = new PictureFrameBox { Name = "LeftBox", HorizontalAlignment = HorizontalAlignment.Right };
        names.Register("LeftBox", leftBox);
        Grid.SetRow(leftBox, 0);
        Grid.SetColumn(leftBox, 0);
        pairView.Children.Add(leftBox);

        var leftSide = new ContentControl { Name = "LeftSide", Tag = LeftTag };
        names.Register("LeftSide", leftSide);
        // Adds "chosen" while LeftChosen is true. FallbackValue false keeps the class off when
        // there is no CurrentPair, so no ring or tick shows then.
        leftSide.BindClass("chosen", new Binding("CurrentRow.LeftChosen") { FallbackValue = false }, null);
        leftSide.Bind(ContentControl.ContentProperty, new Binding("CurrentRow.Left"));
        // The as-cast gives null if the stored object isn't an IDataTemplate; the side then shows
        // its content with no template.
        leftSide.ContentTemplate = compareSide as IDataTemplate;
        leftBox.Child = leftSide;

        // Mirrors the left side: the same template and the same "chosen" rule, but bound to the
        // right picture and RightChosen.
        var rightBox = new PictureFrameBox { Name = "RightBox", HorizontalAlignment = HorizontalAlignment.Left };
        names.Register("RightBox", rightBox);
        Grid.SetRow(rightBox, 0);
        Grid.SetColumn(rightBox, 2);
        pairView.Children.Add(rightBox);

        var rightSide = new ContentControl { Name = "RightSide", Tag = RightTag };
        names.Register("RightSide", rightSide);
        rightSide.BindClass("chosen", new Binding("CurrentRow.RightChosen") { FallbackValue = false }, null);
        rightSide.Bind(ContentControl.ContentProperty, new Binding("CurrentRow.Right"));
        rightSide.ContentTemplate = compareSide as IDataTemplate;
        rightBox.Child = rightSide;

        // The vote panel's width follows the left box's real width and is right-aligned, so its
        // button centres under the picture and not under the whole column. For example, a 400px
        // picture in a 600px half puts the button's centre 200px in from the gutter.
        var leftVotes = new Panel { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetRow(leftVotes, 2);
        Grid.SetColumn(leftVotes, 0);
        leftVotes.Bind(WidthProperty, new Binding("Bounds.Width") { Source = leftBox });
        pairView.Children.Add(leftVotes);

        // This button and the next share one Panel and one command; their IsVisible bindings are
        // opposite, so only one shows at a time: plain before the side is chosen, "primary" after.
        var voteLeft = new Button
        {
            Name = "VoteLeft",
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            MinWidth = 140,
            Content = "This one",
        };
        names.Register("VoteLeft", voteLeft);
        voteLeft.Bind(Button.CommandProperty, new Binding("VoteLeftCommand"));
        // The "!" prefix negates the bound value, which makes this button the exact counterpart of
        // the one below.
        voteLeft.Bind(IsVisibleProperty, new Binding("!CurrentRow.LeftChosen"));
        leftVotes.Children.Add(voteLeft);

        var votedLeft = new Button
        {
            Classes = { "primary" },
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            MinWidth = 140,
            Content = "This one",
        };
        votedLeft.Bind(Button.CommandProperty, new Binding("VoteLeftCommand"));
        votedLeft.Bind(IsVisibleProperty, new Binding("CurrentRow.LeftChosen"));
        leftVotes.Children.Add(votedLeft);

        // The same overlay of a plain and a "primary" button as on the left, sized from the right
        // box and aligned to the gutter's other side.
        var rightVotes = new Panel { HorizontalAlignment = HorizontalAlignment.Left };
        Grid.SetRow(rightVotes, 2);
        Grid.SetColumn(rightVotes, 2);
        rightVotes.Bind(WidthProperty, new Binding("Bounds.Width") { Source = rightBox });
        pairView.Children.Add(rightVotes);

        var voteRight = new Button
        {
            Name = "VoteRight",
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            MinWidth = 140,
            Content = "This one",
        };
        names.Register("VoteRight", voteRight);
        voteRight.Bind(Button.CommandProperty, new Binding("VoteRightCommand"));
        voteRight.Bind(IsVisibleProperty, new Binding("!CurrentRow.RightChosen"));
        rightVotes.Children.Add(voteRight);

        var votedRight = new Button
        {
            Classes = { "primary" },
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            MinWidth = 140,
            Content = "This one",
        };
        votedRight.Bind(Button.CommandProperty, new Binding("VoteRightCommand"));
        votedRight.Bind(IsVisibleProperty, new Binding("CurrentRow.RightChosen"));
        rightVotes.Children.Add(votedRight);

        // The tally at the end of the walk.
        var tallyView = new Border
        {
            Name = "TallyView",
            Padding = new Thickness(32, 24, 32, 24),
            MaxWidth = 600,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            UseLayoutRounding = true,
        };
        // The tally shares row 2 with the pair and the no-pictures panel; only the IsTallyShown,
        // IsWalking and IsNoneMade bindings decide which of them is visible.
        names.Register("TallyView", tallyView);
        Grid.SetRow(tallyView, 2);
        tallyView[Border.BackgroundProperty] = Resource("Brush.Surface");
        tallyView[Border.CornerRadiusProperty] = Resource("Corner.Surface");
        tallyView.Bind(IsVisibleProperty, new Binding("IsOnTally"));
        root.Children.Add(tallyView);

        var tallyStack = new StackPanel { Spacing = 16 };
        tallyView.Child = tallyStack;

        var tallyTitle = new TextBlock
        {
            Name = "TallyTitle",
            FontWeight = FontWeight.SemiBold,
            LineHeight = 28,
            Text = "Your choice",
        };
        // Resource values are set through the property indexer, because it takes a plain object
        // while the typed properties would need casts.
        names.Register("TallyTitle", tallyTitle);
        tallyTitle[TextBlock.FontFamilyProperty] = Resource("Font.Body");
        tallyTitle[TextBlock.FontSizeProperty] = Resource("Type.Subtitle");
        tallyTitle[TextBlock.ForegroundProperty] = Resource("Brush.Ink.High");
        tallyStack.Children.Add(tallyTitle);

        var tallyBars = new Grid
        {
            Name = "TallyBars",
            ColumnDefinitions = new ColumnDefinitions("Auto,16,*,16,Auto"),
            RowDefinitions = new RowDefinitions("Auto,12,Auto,12,Auto"),
        };
        // Columns are label, 16px gap, star-width bar, 16px gap, figure. Rows 0, 2 and 4 hold the
        // bars, and rows 1 and 3 are fixed 12px spacers.
        names.Register("TallyBars", tallyBars);
        // The grid's automation name is the summary text, so assistive tools get one readable
        // sentence instead of three bars.
        tallyBars.Bind(AutomationProperties.NameProperty, new Binding("TallyLine"));
        tallyStack.Children.Add(tallyBars);

        // Places one label, bar and figure in the given row at columns 0, 2 and 4. The row must be
        // even, since the odd rows are spacers.
        void AddTallyRow(int row, string label, string percentPath, string textPath)
        {
            var name = new TextBlock
            {
                Classes = { "compare-quiet" },
                VerticalAlignment = VerticalAlignment.Center,
                Text = label,
            };
            Grid.SetRow(name, row);
            Grid.SetColumn(name, 0);
            tallyBars.Children.Add(name);

            // Each bar reads its Percent from the given path, and the figure beside it reads its
            // own text path, so the bar and its number can be worded separately.
            var bar = new HonestProgressBar { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(bar, row);
            Grid.SetColumn(bar, 2);
            bar.Bind(HonestProgressBar.PercentProperty, new Binding(percentPath));
            tallyBars.Children.Add(bar);

            var figure = new TextBlock
            {
                Classes = { "compare-progress" },
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(figure, row);
            Grid.SetColumn(figure, 4);
            figure.Bind(TextBlock.TextProperty, new Binding(textPath));
            tallyBars.Children.Add(figure);
        }

        // The three rows are most recent, earlier and neither, at rows 0, 2 and 4.
        AddTallyRow(0, "Most recent", "TallyMostRecentPercent", "TallyMostRecent");
        AddTallyRow(2, "Earlier", "TallyEarlierPercent", "TallyEarlier");
        AddTallyRow(4, "Neither", "TallyNeitherPercent", "TallyNeither");

        var tallyNote = new TextBlock { Classes = { "compare-quiet" } };
        // Shown only while TallyNote is not null.
        tallyNote.Bind(IsVisibleProperty, new Binding("TallySkippedLine") { Converter = ObjectConverters.IsNotNull });
        tallyNote.Bind(TextBlock.TextProperty, new Binding("TallySkippedLine"));
        tallyStack.Children.Add(tallyNote);

        var stopNote = new TextBlock { Classes = { "compare-quiet" } };
        // Unlike the tally note, visibility here comes from its own HasStopNote flag and not from
        // the text.
        stopNote.Bind(IsVisibleProperty, new Binding("CompareDetail") { Converter = ObjectConverters.IsNotNull });
        stopNote.Bind(TextBlock.TextProperty, new Binding("CompareDetail"));
        tallyStack.Children.Add(stopNote);

        var tallyVerdict = new TextBlock
        {
            Name = "TallyVerdict",
            Classes = { "compare-body" },
            FontWeight = FontWeight.SemiBold,
        };
        names.Register("TallyVerdict", tallyVerdict);
        // The verdict line under the bars, bound to VerdictText.
        tallyVerdict.Bind(TextBlock.TextProperty, new Binding("RecommendationLine"));
        tallyStack.Children.Add(tallyVerdict);

        // Shown when no picture could be made at all.
        var noneMadeView = new StackPanel
        {
            Name = "NoneMadeView",
            Spacing = 12,
            MaxWidth = 640,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Shown in row 2 in place of the pair or the tally while IsNoneMade is true.
        names.Register("NoneMadeView", noneMadeView);
        Grid.SetRow(noneMadeView, 2);
        noneMadeView.Bind(IsVisibleProperty, new Binding("AllPicturesUnavailable"));
        root.Children.Add(noneMadeView);

        // Fixed wording; only the detail line below comes from the DataContext.
        noneMadeView.Children.Add(new TextBlock
        {
            Classes = { "compare-body" },
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Center,
            Text = "No pictures could be made.",
        });
        noneMadeView.Children.Add(new TextBlock
        {
            Classes = { "compare-body" },
            TextAlignment = TextAlignment.Center,
            Text = "Calletec keeps the most recent version, or ask for the pictures again.",
        });

        var noneMadeDetail = new TextBlock
        {
            Classes = { "compare-leaf" },
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        // The detail line shows only while NoneMadeDetail is not null.
        noneMadeDetail.Bind(IsVisibleProperty, new Binding("CompareDetail") { Converter = ObjectConverters.IsNotNull });
        noneMadeDetail.Bind(TextBlock.TextProperty, new Binding("CompareDetail"));
        noneMadeView.Children.Add(noneMadeDetail);

        var tryAgain = new Button { HorizontalAlignment = HorizontalAlignment.Center, Content = "Try again" };
        // The only action in this panel; the footer below still shows whatever its own flags
        // allow.
        tryAgain.Bind(Button.CommandProperty, new Binding("TryAgainCommand"));
        noneMadeView.Children.Add(tryAgain);

        // Neither, and the notes under the pair.
        var underPair = new StackPanel { Spacing = 6, Margin = new Thickness(0, 12, 0, 0) };
        // Row 3 sits between the pair and the footer, and shows only while walking.
        Grid.SetRow(underPair, 3);
        underPair.Bind(IsVisibleProperty, new Binding("IsPairViewShown"));
        root.Children.Add(underPair);

        var neitherVotes = new Panel { HorizontalAlignment = HorizontalAlignment.Center };
        underPair.Children.Add(neitherVotes);

        // The same plain/"primary" overlay as the side votes: the quiet button shows until Neither
        // is chosen, then the primary one does, and both run VoteNeitherCommand.
        var voteNeither = new Button { Name = "VoteNeither", Classes = { "quiet" }, Content = "Neither" };
        names.Register("VoteNeither", voteNeither);
        voteNeither.Bind(Button.CommandProperty, new Binding("VoteNeitherCommand"));
        voteNeither.Bind(IsVisibleProperty, new Binding("!CurrentRow.NeitherChosen"));
        neitherVotes.Children.Add(voteNeither);

        var votedNeither = new Button { Classes = { "primary" }, Content = "Neither" };
        votedNeither.Bind(Button.CommandProperty, new Binding("VoteNeitherCommand"));
        votedNeither.Bind(IsVisibleProperty, new Binding("CurrentRow.NeitherChosen"));
        neitherVotes.Children.Add(votedNeither);

        var waitingNote = new TextBlock
        {
            Classes = { "compare-quiet" },
            TextAlignment = TextAlignment.Center,
            Text = "Both pictures are needed before you can choose.",
        };
        // Each of the three notes has its own flag, and nothing here makes them exclusive; if
        // several flags are true, the StackPanel shows them in order.
        waitingNote.Bind(IsVisibleProperty, new Binding("CurrentRow.IsWaiting"));
        underPair.Children.Add(waitingNote);

        var skippedNote = new TextBlock
        {
            Classes = { "compare-quiet" },
            TextAlignment = TextAlignment.Center,
            Text = "This pair is skipped: one picture could not be made.",
        };
        // Shown while CurrentPair.IsSkipped is true, one of the three independent notes.
        skippedNote.Bind(IsVisibleProperty, new Binding("CurrentRow.IsSkipped"));
        underPair.Children.Add(skippedNote);

        var noPairNote = new TextBlock
        {
            Classes = { "compare-quiet" },
            TextAlignment = TextAlignment.Center,
            Text = "No pair can be judged. Calletec keeps the most recent version, or ask for the missing pictures again.",
        };
        // Bound to a page-level flag, not to CurrentPair.
        noPairNote.Bind(IsVisibleProperty, new Binding("ShowsNothingToJudgeLine"));
        underPair.Children.Add(noPairNote);

        // The footer: where the walk is, its keys and its actions.
        var walkFooter = new Border
        {
            Name = "WalkFooter",
            Classes = { "footBar" },
            Margin = new Thickness(0, 16, 0, 0),
        };
        // The footer has no visibility binding of its own, so it stays in every state of an open
        // page; its parts hide through their own flags.
        names.Register("WalkFooter", walkFooter);
        Grid.SetRow(walkFooter, 4);
        root.Children.Add(walkFooter);

        var footBand = new FoldingBand { Classes = { "footBand" }, MinHeight = 32 };
        walkFooter.Child = footBand;

        var walkWhere = new StackPanel
        {
            Name = "WalkWhere",
            Orientation = Orientation.Horizontal,
            Spacing = 20,
            VerticalAlignment = VerticalAlignment.Center,
        };
        names.Register("WalkWhere", walkWhere);
        // The position-and-keys group is marked with SetTakesTheSlack within the FoldingBand,
        // while the action buttons are added after it.
        FoldingBand.SetTakesTheSlack(walkWhere, true);
        footBand.Children.Add(walkWhere);

        var position = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The dots and the "pair n of m" text hide together when ShowsPairDots is false.
        position.Bind(IsVisibleProperty, new Binding("ShowsPairPosition"));
        walkWhere.Children.Add(position);

        var pairDots = new ItemsControl { Name = "PairDots", VerticalAlignment = VerticalAlignment.Center };
        names.Register("PairDots", pairDots);
        pairDots.Bind(ItemsControl.ItemsSourceProperty, new Binding("PairDots"));
        // The dots are kept out of the accessibility tree, so the position text beside them is
        // what gets announced.
        AutomationProperties.SetAccessibilityView(pairDots, AccessibilityView.Raw);
        pairDots.ItemsPanel = new FuncTemplate<Panel?>(BuildPairDotsPanel);
        // The template ignores its item and flag arguments and builds the same dot for each
        // RunPairDot. ItemsControl gives each dot its item as DataContext, and a FuncDataTemplate
        // of this type matches only RunPairDot items.
        pairDots.ItemTemplate = new FuncDataTemplate<RunPairDot>((_, _) => BuildPair());
        position.Children.Add(pairDots);

        var pairPosition = new TextBlock
        {
            Name = "PairPosition",
            VerticalAlignment = VerticalAlignment.Center,
            LineHeight = 20,
        };
        names.Register("PairPosition", pairPosition);
        pairPosition[TextBlock.FontFamilyProperty] = Resource("Font.Body");
        pairPosition[TextBlock.FontSizeProperty] = Resource("Type.Body");
        pairPosition[TextBlock.ForegroundProperty] = Resource("Brush.Ink.Low");
        // Bound to PairPositionText in low-ink body text.
        pairPosition.Bind(TextBlock.TextProperty, new Binding("PairPositionLine"));
        position.Children.Add(pairPosition);

        var walkKeys = new StackPanel
        {
            Name = "WalkKeys",
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        names.Register("WalkKeys", walkKeys);
        // The whole row of key hints hides when ShowsKeys is false.
        walkKeys.Bind(IsVisibleProperty, new Binding("ShowsKeys"));
        walkWhere.Children.Add(walkKeys);

        // Local helpers: Key wraps a label in a keycap Border, and KeyWord makes a low-ink
        // caption, both styled by the classes above.
        Border Key(string text) => new Border { Classes = { "key" }, Child = new TextBlock { Text = text } };
        TextBlock KeyWord(string text) => new TextBlock { Classes = { "keyWord" }, Text = text };

        // Reads as: ← → choose, N neither, Backspace back.
        walkKeys.Children.Add(Key("←"));
        walkKeys.Children.Add(Key("→"));
        walkKeys.Children.Add(KeyWord("choose"));
        walkKeys.Children.Add(Key("N"));
        walkKeys.Children.Add(KeyWord("neither"));
        walkKeys.Children.Add(Key("Backspace"));
        var backWord = KeyWord("back");
        // A local margin outranks the style's (2,0,12,0), so the last word drops the 12px trailing
        // gap that separates groups.
        backWord.Margin = new Thickness(2, 0, 0, 0);
        walkKeys.Children.Add(backWord);

        // The action buttons are added after the position-and-keys group.
        var walkActions = new StackPanel { Name = "WalkActions", Classes = { "footActions" } };
        names.Register("WalkActions", walkActions);
        footBand.Children.Add(walkActions);

        var pairBack = new Button { Name = "PairBack", Content = "Back" };
        names.Register("PairBack", pairBack);
        pairBack.Bind(Button.CommandProperty, new Binding("PreviousPairCommand"));
        // Each footer button binds its visibility to a separate Can… flag and not to its command's
        // state, so a hidden button and a disabled command are kept apart.
        pairBack.Bind(IsVisibleProperty, new Binding("ShowsPairNavigation"));
        // The tip text goes through TipCardConverter before it becomes the tooltip.
        pairBack.Bind(ToolTip.TipProperty, new Binding("BackTip") { Converter = TipCardConverter.Instance });
        walkActions.Children.Add(pairBack);

        var pairNext = new Button { Name = "PairNext", Content = "Next" };
        names.Register("PairNext", pairNext);
        // Next runs NextCommand and shows only while CanGoNext is true.
        pairNext.Bind(Button.CommandProperty, new Binding("NextPairCommand"));
        pairNext.Bind(IsVisibleProperty, new Binding("ShowsPairNext"));
        walkActions.Children.Add(pairNext);

        var pairStop = new Button { Name = "PairStop", Content = "Stop" };
        names.Register("PairStop", pairStop);
        // Stop shows only while CanStop is true and runs StopCommand.
        pairStop.Bind(IsVisibleProperty, new Binding("IsSampleInFlight"));
        pairStop.Bind(Button.CommandProperty, new Binding("StopSampleCommand"));
        walkActions.Children.Add(pairStop);

        var pairKeep = new Button { Name = "PairKeep", Classes = { "primary" } };
        names.Register("PairKeep", pairKeep);
        // The primary Keep button takes its caption from KeepLabel, so its wording is set by the
        // DataContext.
        pairKeep.Bind(ContentControl.ContentProperty, new Binding("KeepLabel"));
        pairKeep.Bind(Button.CommandProperty, new Binding("FinishCompareCommand"));
        pairKeep.Bind(IsVisibleProperty, new Binding("CompareCanFinish"));
        pairKeep.Bind(ToolTip.TipProperty, new Binding("KeepTip") { Converter = TipCardConverter.Instance });
        walkActions.Children.Add(pairKeep);

        // The scope is attached to this control and then completed. In Avalonia a completed
        // NameScope rejects any further Register call, and a duplicate name is rejected at once,
        // so each name above must be unique and must be registered before this point.
        NameScope.SetNameScope(this, names);
        names.Complete();
    }
}
