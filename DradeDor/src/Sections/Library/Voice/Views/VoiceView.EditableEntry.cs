/*
 * Builds in code the item panels and entry template for the voice library view, each one created
 * fresh from a factory whenever Avalonia asks for a panel or an item view. The entry template puts
 * a link-style button and a text box in the same panel. Both read the same item's properties, and
 * its IsEditing value decides which one shows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DradeDor.Library;
using DradeDor.Shared.Navigation.ViewModels;
using DradeDor.UI;

namespace DradeDor.Sections.Library.Voice.Views;

public partial class VoiceView : UserControl
{
    private static readonly ITemplate<Panel?> WrapItemsPanel = new FuncTemplate<Panel?>(() =>
    {
        var panel = new WrapPanel();
        // Template priority lets a style or a local value override the orientation.
        panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    });

    /// <summary>
    /// The template accepts any object, and every binding below resolves against the item set as
    /// the panel's DataContext.
    /// </summary>
    private static readonly IDataTemplate EditableEntryTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var panel = new Panel { Margin = new Thickness(0, 0, 4, 0) };

        var entryButton = new Button { Padding = new Thickness(0, 0, 0, 0) };
        panel.Children.Add(entryButton);
        entryButton.Classes.Add("link");
        entryButton.Bind(Button.CommandProperty, new Binding("EditCommand"));
        // The button binds to !IsEditing and the editor to IsEditing, so only one of them is
        // visible at a time.
        entryButton.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
        entryButton.Bind(ToolTip.TipProperty, new Binding("ToolTip"));

        var label = new TextBlock();
        entryButton.Content = label;
        label.Bind(TextBlock.TextProperty, new Binding("Text"));
        label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("Type.Body"));
        label.LineHeight = 24;
        label.Bind(TextBlock.ForegroundProperty, new Binding("IsIncluded") { Converter = VoiceBrushes.IncludedInk });
        label.Bind(TextBlock.TextDecorationsProperty, new Binding("IsIncluded") { Converter = VoiceBrushes.Struck });

        var editor = new TextBox();
        panel.Children.Add(editor);
        // This matches the label's LineHeight of 24, so the row keeps its height when it switches
        // into editing.
        editor.Height = 24;
        editor.MinWidth = 64;
        editor.Padding = new Thickness(4, 0, 4, 0);
        editor.Bind(TextBox.TextProperty, new Binding("EditText") { Mode = BindingMode.TwoWay });
        editor.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));

        var commitBinding = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
        // A KeyBinding is not a visual and has no DataContext of its own, so the binding takes the
        // editor as its Source to reach the item's command.
        commitBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext.CommitEditCommand") { Source = editor });
        editor.KeyBindings.Add(commitBinding);

        var cancelBinding = new KeyBinding { Gesture = KeyGesture.Parse("Escape") };
        cancelBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext.CancelEditCommand") { Source = editor });
        editor.KeyBindings.Add(cancelBinding);

        return panel;
    });

    private static readonly ITemplate<Panel?> SpacedStackItemsPanel = new FuncTemplate<Panel?>(() =>
    {
        var panel = new StackPanel();
        // The spacing is set at Template priority, so a style can still change the 4-pixel gap.
        panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
        return panel;
    });
}
