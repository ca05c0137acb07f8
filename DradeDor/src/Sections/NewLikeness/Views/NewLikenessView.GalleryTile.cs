/*
 * Builds in code the visual tree for one gallery tile: a button holding the picture, with overlays
 * stacked on it and a caption below. Most bindings have no source, so they resolve against the
 * inherited data context, the tile's own item, for photo, score, state, advice and choice. Sizes
 * and the open and toggle commands come instead from the gallery's view model, reached through the
 * nearest ItemsControl ancestor. Named parts are registered in the supplied scope so each tile's
 * instance can be found by name.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using DradeDor.Wizard.Controls;

namespace DradeDor.Sections.NewLikeness.Views;

public partial class NewLikenessView : UserControl, IDisposable
{
    // Reads a property of the gallery's view model from the surrounding items control.
    private static Binding FromGallery(string property, IValueConverter? converter = null) => new("DataContext." + property)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        Converter = converter,
    };

    /// <summary>
    /// The key must resolve from this view when the tile is built; for value types such as double a
    /// missing key makes the cast throw rather than return a default.
    /// </summary>
    private T Resource<T>(string key) => (T)this.FindResource(key)!;

    /// <summary>
    /// Returns the tile's root panel; the item argument is not read here, since every item binding
    /// relies on the data context the tile inherits.
    /// </summary>
    private Control BuildTile(object? item, INameScope scope)
    {
        // The alpha-zero background makes the whole panel hit-testable, so tooltips, context
        // requests and focus work over the gaps between children, not only over drawn content.
        var tile = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 8, 8),
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
        };
        // The tile's outer size is derived from CellSize through converters, while the image and
        // caption below bind CellSize directly.
        tile.Bind(WidthProperty, FromGallery("CellSize", TileCellConverter.Wide));
        tile.Bind(HeightProperty, FromGallery("CellSize", TileCellConverter.Tall));
        ToolTip.SetPlacement(tile, PlacementMode.RightEdgeAlignedTop);
        ToolTip.SetVerticalOffset(tile, -1);
        // Direct plus Bubble lets one handler see events raised on the tile itself and those
        // bubbling up from the button and checkbox inside it.
        tile.AddHandler(ContextRequestedEvent, OnTileContextRequested, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        tile.AddHandler(KeyDownEvent, OnTileKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        tile.AddHandler(GotFocusEvent, OnTileGotFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        tile.AddHandler(LostFocusEvent, OnTileLostFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ToolTip.SetTip(tile, new NewLikenessPhotographTip());

        // Children of a Panel overlap in order, so the button sits at the back and the choice
        // frame, advice dot and state tag are drawn on top of it.
        var face = new Panel();
        tile.Children.Add(face);

        var open = new Button();
        face.Children.Add(open);
        open.Classes.Add("tileOpen");
        open.Padding = new Thickness(0);
        open.HorizontalAlignment = HorizontalAlignment.Left;
        open.Focusable = true;
        open.IsTabStop = true;
        open.Bind(Button.CommandProperty, FromGallery("OpenTileCommand"));
        // A binding with no path passes the tile's item itself as the command parameter.
        open.Bind(Button.CommandParameterProperty, new Binding());
        open.Bind(AutomationProperties.HelpTextProperty, new Binding("Advice"));
        // The spoken name is composed by the converter from four values, so a screen reader can
        // announce a missing photo as well as its title.
        open.Bind(AutomationProperties.NameProperty, new MultiBinding
        {
            Converter = SpokenTileNameConverter.Instance,
            Bindings =
            {
                new Binding("Title"),
                new Binding("Description"),
                new Binding("IsMissing"),
                new Binding("MissingNote"),
            },
        });

        var picture = new Panel();
        open.Content = picture;

        var image = new ImageTile();
        picture.Children.Add(image);
        image.Bind(WidthProperty, FromGallery("CellSize"));
        image.Bind(HeightProperty, FromGallery("CellSize"));
        image.Bind(ImageTile.ThumbnailProperty, new Binding("Thumbnail"));
        image.Bind(ImageTile.ScoreProperty, new Binding("Score"));
        image.Bind(ImageTile.IsChosenProperty, new Binding("IsChosen"));
        image.Bind(ImageTile.IsRefusedProperty, new Binding("IsRefused"));
        image.Bind(ImageTile.IsMarkedProperty, new Binding("IsMarked"));
        image.Bind(ImageTile.IsMissingProperty, new Binding("IsMissing"));

        var missingNote = new TextBlock();
        picture.Children.Add(missingNote);
        missingNote.Bind(TextBlock.TextProperty, new Binding("MissingNote"));
        // The note is shown only while MissingNote is non-null.
        missingNote.Bind(IsVisibleProperty, new Binding("MissingNote") { Converter = ObjectConverters.IsNotNull });
        // Clicks on the note fall through to the open button underneath.
        missingNote.IsHitTestVisible = false;
        missingNote.FontFamily = Resource<FontFamily>("Font.Body");
        missingNote.FontSize = Resource<double>("Type.Body");
        missingNote.LineHeight = 20;
        missingNote.Margin = new Thickness(6, 26, 6, 6);
        missingNote.TextWrapping = TextWrapping.Wrap;
        missingNote.TextAlignment = TextAlignment.Center;
        missingNote.HorizontalAlignment = HorizontalAlignment.Center;
        missingNote.VerticalAlignment = VerticalAlignment.Center;
        missingNote.Foreground = Resource<IBrush>("Brush.Ink.Low");

        var choiceFrame = new Border();
        face.Children.Add(choiceFrame);
        choiceFrame.Background = Resource<IBrush>("Brush.Ground");
        choiceFrame.CornerRadius = Resource<CornerRadius>("Corner.Control");
        choiceFrame.HorizontalAlignment = HorizontalAlignment.Left;
        choiceFrame.VerticalAlignment = VerticalAlignment.Top;
        choiceFrame.Margin = new Thickness(6);
        choiceFrame.UseLayoutRounding = true;
        choiceFrame.Bind(IsVisibleProperty, new Binding("ShowsChoice"));

        // The name is set and also registered in the passed scope, so lookups by "Choice" find
        // this tile's checkbox rather than another tile's.
        var choice = new CheckBox { Name = "Choice" };
        choiceFrame.Child = choice;
        scope.Register("Choice", choice);
        choice.Classes.Add("onTile");
        // OneWay keeps the box a display of IsSelected; a click runs ToggleChoiceCommand with the
        // item, and the tick changes only when the view model updates IsSelected.
        choice.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.OneWay });
        choice.Bind(IsEnabledProperty, new Binding("CanToggle"));
        choice.Bind(Button.CommandProperty, FromGallery("ToggleChoiceCommand"));
        choice.Bind(Button.CommandParameterProperty, new Binding());
        choice.Bind(ToolTip.TipProperty, new Binding("ChoiceTip"));
        // For a title "Anna.jpg" the spoken name becomes "Train on Anna.jpg".
        choice.Bind(AutomationProperties.NameProperty, new Binding("Title") { StringFormat = "Train on {0}" });

        var adviceDot = new Ellipse { Name = "AdviceDot" };
        face.Children.Add(adviceDot);
        scope.Register("AdviceDot", adviceDot);
        adviceDot.Width = 14;
        adviceDot.Height = 14;
        adviceDot.Margin = new Thickness(0, 6, 6, 0);
        adviceDot.HorizontalAlignment = HorizontalAlignment.Right;
        adviceDot.VerticalAlignment = VerticalAlignment.Top;
        adviceDot.Fill = Resource<IBrush>("Brush.Ink.Advice");
        adviceDot.Stroke = Resource<IBrush>("Brush.Ground");
        adviceDot.StrokeThickness = 2;
        // Like the missing note, the dot never takes clicks, so the button behind it still opens
        // the photo.
        adviceDot.IsHitTestVisible = false;
        adviceDot.Bind(IsVisibleProperty, new Binding("HasAdvice"));

        var stateTag = new Border { Name = "StateTag" };
        face.Children.Add(stateTag);
        scope.Register("StateTag", stateTag);
        stateTag.Classes.Add("stateTag");
        // The "refused" class is added while ShowsRefusal is true and removed when it turns false.
        stateTag.BindClass("refused", new Binding("ShowsRefusal"), null!);
        // The tag's maximum width is derived from CellSize through a converter, so it follows the
        // cell size.
        stateTag.Bind(MaxWidthProperty, FromGallery("CellSize", TileCellConverter.InsideThePicture));
        stateTag.Bind(IsVisibleProperty, new Binding("HasState"));

        var stateWord = new TextBlock { Name = "StateWord" };
        stateTag.Child = stateWord;
        scope.Register("StateWord", stateWord);
        stateWord.Bind(TextBlock.TextProperty, new Binding("StateText"));

        var caption = new TextBlock { Name = "Caption" };
        tile.Children.Add(caption);
        scope.Register("Caption", caption);
        // The "chosen" class follows IsSelected, letting styles mark the caption of ticked tiles.
        caption.BindClass("chosen", new Binding("IsSelected"), null!);
        caption.Bind(TextBlock.TextProperty, new Binding("CaptionText"));
        caption.Bind(WidthProperty, FromGallery("CellSize"));
        caption.FontFamily = Resource<FontFamily>("Font.Body");
        caption.FontSize = Resource<double>("Type.Caption");
        caption.LineHeight = 15;
        // Long captions are cut with an ellipsis; the full description stays reachable through the
        // tooltip and help text set below.
        caption.TextTrimming = TextTrimming.CharacterEllipsis;
        caption.Bind(ToolTip.TipProperty, new Binding("Description"));
        caption.Bind(AutomationProperties.HelpTextProperty, new Binding("Description"));
        caption.Foreground = Resource<IBrush>("Brush.Ink.Low");

        return tile;
    }
}
