/*
 * Builds in code the controls for the window-recording screen's list of window choices and for its
 * chosen-window preview. Each template ignores its item argument, and its bindings resolve against
 * the DataContext that Avalonia assigns, so each choice button reads its own window item. A click
 * runs ChooseWindowCommand from the enclosing ItemsControl's DataContext, with the item as
 * parameter. Brushes, corners and sizes are looked up as resources when the controls are built,
 * and a missing resource leaves the control default.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace DradeDor.Sections.NewLikeness.WindowRecording.Views;

public sealed partial class WindowRecordingView : UserControl
{
    /// <summary>
    /// A new template is created on each read, and because it is typed to object it matches any
    /// item.
    /// </summary>
    private IDataTemplate WindowChoiceTemplate => new FuncDataTemplate<object>((_, _) => BuildWindowChoice());

    /// <summary>
    /// Stacks the choice buttons vertically, 8 apart.
    /// </summary>
    private static ITemplate<Panel?> WindowChoicePanelTemplate => new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 8 });

    private IDataTemplate ChosenWindowTemplate => new FuncDataTemplate<object>((_, _) => BuildChosenWindow());

    /// <summary>
    /// Returns null when the key is not found, so the `as` casts and `is` checks below then skip
    /// the setting.
    /// </summary>
    private object? Resource(string key) => this.FindResource(key);

    private Control BuildWindowChoice()
    {
        var button = new Button();
        button.Classes.Add("windowChoice");
        // These bindings turn the "chosen" and "protected" style classes on and off as the item's
        // flags change.
        button.BindClass("chosen", new Binding("IsChosen"), null!);
        button.BindClass("protected", new Binding("IsProtected"), null!);
        button.Bind(InputElement.IsEnabledProperty, new Binding("CanChoose"));
        button.Bind(AutomationProperties.NameProperty, new Binding("Title"));
        // The item's DataContext is the window itself, so the command is taken from the
        // ItemsControl's DataContext instead.
        button.Bind(Button.CommandProperty, new Binding("DataContext.ChooseWindowCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // A binding with an empty path passes the whole item as the parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var content = new StackPanel { Spacing = 6 };
        button.Content = content;

        var preview = new Panel { Height = 78 };
        preview.Background = Resource("Brush.Surface.Sunken") as IBrush;
        content.Children.Add(preview);

        var thumbnail = new Image { Stretch = Stretch.Uniform };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        preview.Children.Add(thumbnail);

        var markBorder = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(4),
            Padding = new Thickness(6, 1, 6, 1)
        };
        if (Resource("Corner.Control") is CornerRadius markCorner)
        {
            markBorder.CornerRadius = markCorner;
        }
        markBorder.Background = Resource("Brush.Surface.Sunken") as IBrush;
        // The mark badge is hidden when Mark is null or empty.
        markBorder.Bind(Visual.IsVisibleProperty, new Binding("Mark") { Converter = StringConverters.IsNotNullOrEmpty });
        preview.Children.Add(markBorder);

        var markText = new TextBlock();
        markText.Bind(TextBlock.TextProperty, new Binding("Mark"));
        if (Resource("Type.Caption") is double captionSize)
        {
            markText.FontSize = captionSize;
        }
        markText.LineHeight = 16;
        markText.Bind(TextBlock.ForegroundProperty, new Binding("IsProtected") { Converter = WindowRecordingConverters.MarkInk });
        markBorder.Child = markText;

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // Long titles end in an ellipsis and stay on one line.
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.FontWeight = FontWeight.Medium;
        title.LineHeight = 20;
        title.Bind(TextBlock.ForegroundProperty, new Binding("CanChoose") { Converter = WindowRecordingConverters.ChooseInk });
        content.Children.Add(title);

        return button;
    }

    private Control BuildChosenWindow()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };

        // The frame is 96×54; with UniformToFill and ClipToBounds, a 4:3 image is scaled to 96×72
        // and 18 pixels are cut away.
        var frame = new Border { Width = 96, Height = 54 };
        frame.Background = Resource("Brush.Surface.Sunken") as IBrush;
        if (Resource("Corner.Control") is CornerRadius frameCorner)
        {
            frame.CornerRadius = frameCorner;
        }
        frame.ClipToBounds = true;
        row.Children.Add(frame);

        var preview = new Image { Stretch = Stretch.UniformToFill };
        preview.Bind(Image.SourceProperty, new Binding("Preview"));
        frame.Child = preview;

        var details = new TextBlock();
        details.Classes.Add("mono");
        details.Bind(TextBlock.TextProperty, new Binding("Summary"));
        details.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(details);

        return row;
    }
}
