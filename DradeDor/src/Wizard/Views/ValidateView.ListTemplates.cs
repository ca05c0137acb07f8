/*
 * Builds, in code, the item templates and panels for the validation lists: issue and note text
 * blocks styled from theme resources, and option tick boxes whose state writes back to the bound
 * item, all bound by property name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using DradeDor.Wizard.ViewModels;
using RoutedEventArgs = Avalonia.Interactivity.RoutedEventArgs;

namespace DradeDor.Wizard.Views;

public partial class ValidateView : UserControl
{
    public ValidateView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Issues show Message as text with Detail as the hover hint.
    /// </summary>
    private FuncDataTemplate<object> CreateIssueTemplate() => CreateBodyTextTemplate("Message", "Detail");

    private FuncDataTemplate<object> CreateNoteTemplate() => CreateBodyTextTemplate("Text", null);

    private FuncDataTemplate<object> CreateBodyTextTemplate(string textPath, string? tipPath)
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding(textPath));
            // A null path leaves the hint unbound, so notes get no tooltip.
            if (tipPath != null)
                textBlock.Bind(ToolTip.TipProperty, new Binding(tipPath));
            ApplyBodyFont(textBlock);
            return textBlock;
        });
    }

    private void ApplyBodyFont(TextBlock textBlock)
    {
        // Each resource applies only if found with the expected type; otherwise the inherited font
        // stays.
        if (this.TryFindResource("Font.Body", out var font) && font is FontFamily family)
            textBlock.FontFamily = family;
        if (this.TryFindResource("Type.Body", out var size) && size is double fontSize)
            textBlock.FontSize = fontSize;
    }

    private FuncDataTemplate<object> CreateOptionTemplate(bool showTip)
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var checkBox = new CheckBox();
            checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
            // TwoWay so ticking a box updates IsSelected on the item.
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
            // The right margin of 12 spaces neighbouring boxes on a row.
            checkBox.Margin = new Thickness(0, 0, 12, 0);
            if (showTip)
                checkBox.Bind(ToolTip.TipProperty, new Binding("Description"));
            return checkBox;
        });
    }

    private static FuncTemplate<Panel?> CreateHorizontalItemsPanel()
    {
        // Items flow left to right and wrap onto new rows when the width runs out.
        return new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });
    }

    private static FuncTemplate<Panel?> CreateDefaultItemsPanel()
    {
        return new FuncTemplate<Panel?>(() => new WrapPanel());
    }
}
