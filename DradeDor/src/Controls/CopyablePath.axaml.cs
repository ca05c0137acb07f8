/*
 * Keeps DisplayText in step with Path and takes over copying from the text block when needed. Each
 * change of Path runs OnPropertyChanged, which computes DisplayText through DisplayTextFor and
 * raises its change so the bound SelectableTextBlock redraws. When a copied selection holds
 * soft-break marks from a display form, the handler claims the event and puts the stripped text on
 * the clipboard through CopyPathButton. Any other copy is left to the text block.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using DradeDor.Sections.Scenes.Views;

namespace DradeDor.Controls;

/// <summary>
/// Shows a path in a selectable well with a <see cref="CopyPathButton"/> beside it.
/// </summary>
public sealed partial class CopyablePath : UserControl
{
    public static readonly StyledProperty<string?> PathProperty =
        AvaloniaProperty.Register<CopyablePath, string?>(nameof(Path));

    /// <summary>
    /// Registered with a getter only, so bindings can read it but never set it; only the private
    /// setter changes it.
    /// </summary>
    public static readonly DirectProperty<CopyablePath, string?> DisplayTextProperty =
        AvaloniaProperty.RegisterDirect<CopyablePath, string?>(nameof(DisplayText),
            control => control.DisplayText);

    private string? _displayText;

    public CopyablePath()
    {
        InitializeComponent();
    }

    public string? Path
    {
        get => GetValue(PathProperty);
        set => SetValue(PathProperty, value);
    }

    /// <summary>
    /// <see cref="DisplayTextFor"/> of <see cref="Path"/>, kept up to date whenever
    /// the path changes so the text block is bound straight to it.
    /// </summary>
    public string? DisplayText
    {
        get => _displayText;
        private set => SetAndRaise(DisplayTextProperty, ref _displayText, value);
    }

    /// <summary>
    /// Same mapping as DisplayTextFor, for use in bindings; null stays null.
    /// </summary>
    public static IValueConverter DisplayConverter { get; } =
        new FuncValueConverter<string?, string?>(DisplayTextFor);

    /// <summary>
    /// A path that already carries soft-break marks is shown as it is; any other
    /// is shown in its display form.
    /// </summary>
    public static string? DisplayTextFor(string? path) =>
        path == null ? null : IsShownAsIs(path) ? path : PathSoftBreaks.DisplayForm(path);

    /// <summary>
    /// Whether the path is shown unchanged, because it already carries soft-break marks.
    /// </summary>
    internal static bool IsShownAsIs(string path) => path.Any(PathSoftBreaks.IsMark);

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == PathProperty)
        {
            // A cleared Path gives a null DisplayText, so the text block shows nothing.
            DisplayText = DisplayTextFor(change.GetNewValue<string?>());
        }
    }

    private async void PathText_CopyingToClipboard(object? sender, RoutedEventArgs e)
    {
        // Only a selection out of a display form carries soft-break marks; that one
        // is copied without them, anything else is left to the text block.
        if (sender is not SelectableTextBlock textBlock || Path is not { } path || IsShownAsIs(path))
        {
            return;
        }

        var selected = textBlock.SelectedText;
        if (string.IsNullOrEmpty(selected) || !selected.Any(PathSoftBreaks.IsMark))
        {
            return;
        }

        // Must be set before the first await: the event is raised synchronously, so setting it
        // afterwards would let the text block copy the marked text itself.
        e.Handled = true;

        await CopyPathButton.PutOnClipboardAsync(this, PathSoftBreaks.Strip(selected)).ConfigureAwait(true);
    }
}
