/*
 * Builds, in code rather than markup, the visual row for one captured window, while the
 * constructor loads the view's markup. Every binding is a bare path, so it resolves against the
 * row's data context, which must expose IsJustRecorded, PreviewFrames, Frames, IsExpanded, Title,
 * Details and the two commands. IsExpanded drives the preview strip and the full frame list in
 * opposite senses, so only one shows at a time.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace DradeDor.Sections.NewLikeness.WindowRecording.Views;

public sealed partial class WindowRecordingView : UserControl
{
    public WindowRecordingView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private static Control BuildRecordingRow()
    {
        var row = new Border();
        row.Classes.Add("recording");
        // The "just" class is present only while IsJustRecorded is true, which lets styles
        // highlight a fresh row.
        row.BindClass("just", new Binding("IsJustRecorded"), null);

        var content = new StackPanel { Spacing = 12 };
        row.Child = content;

        var header = new DockPanel();
        content.Children.Add(header);

        var previewFrames = new ItemsControl
        {
            Margin = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // DockPanel places docked children in the order they are added, so the preview strip
        // claims the left edge first.
        DockPanel.SetDock(previewFrames, Dock.Left);
        previewFrames.Bind(ItemsControl.ItemsSourceProperty, new Binding("PreviewFrames"));
        // The negated path hides the strip once the row expands, the reverse of the full list
        // below.
        previewFrames.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
        previewFrames.ItemsPanel = new FuncTemplate<Panel>(BuildPreviewFramesPanel);
        previewFrames.ItemTemplate = new FuncDataTemplate<RecordedFrameTile>((_, _) => BuildPreviewFrameTile());
        header.Children.Add(previewFrames);

        var toggle = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 6, 6, 6),
            Margin = new Thickness(16, 0, 0, 0),
        };
        // Docked before the remove button, so the toggle sits at the far right and remove sits
        // just inside it.
        DockPanel.SetDock(toggle, Dock.Right);
        toggle.Classes.Add("quiet");
        // The button shows only an icon, so the title supplies its accessible name.
        toggle.Bind(AutomationProperties.NameProperty, new Binding("Title"));
        toggle.Bind(Button.CommandProperty, new Binding("ToggleExpandedCommand"));

        var chevron = new Path
        {
            Width = 12,
            Height = 12,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.2,
        };
        chevron.Bind(Path.DataProperty, new Binding("IsExpanded") { Converter = WindowRecordingConverters.ChevronFor });
        // The stroke follows the resource lookup, so a theme change recolors the chevron without
        // rebuilding the row.
        chevron.Bind(Shape.StrokeProperty, chevron.GetResourceObservable("Brush.Ink.Low"));
        toggle.Content = chevron;
        header.Children.Add(toggle);

        var remove = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = "Remove",
        };
        DockPanel.SetDock(remove, Dock.Right);
        remove.Classes.Add("link");
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        header.Children.Add(remove);

        var labels = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
        };

        var title = new TextBlock
        {
            FontWeight = FontWeight.Medium,
            LineHeight = 20,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        labels.Children.Add(title);

        var details = new TextBlock();
        details.Classes.Add("mono");
        details.Bind(TextBlock.TextProperty, new Binding("Details"));
        labels.Children.Add(details);

        // Added last, the labels fill the width left between the docked controls, where the title
        // trims with an ellipsis.
        header.Children.Add(labels);

        var frames = new ItemsControl();
        frames.Bind(ItemsControl.ItemsSourceProperty, new Binding("Frames"));
        frames.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        frames.ItemsPanel = new FuncTemplate<Panel>(BuildFramesPanel);
        frames.ItemTemplate = new FuncDataTemplate<RecordedFrameTile>((_, _) => BuildFrameTile());
        content.Children.Add(frames);

        return row;
    }

    /// <summary>
    /// Keeps the preview tiles on one horizontal line, 6 units apart, with no wrapping.
    /// </summary>
    private static Panel BuildPreviewFramesPanel()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
    }
}
