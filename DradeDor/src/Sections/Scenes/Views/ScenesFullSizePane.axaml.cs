/*
 * Code-behind for the picture's full-size detail pane: it loads the markup, passes the Export
 * button to the inherited WireExportMenu, and forwards the markup's click events to inherited
 * handlers.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.Scenes.Views;

public partial class ScenesFullSizePane : ScenesFullSizeDetails
{
    public ScenesFullSizePane()
    {
        InitializeComponent();
        // Must follow InitializeComponent, since the named button exists only after the markup is
        // loaded.
        WireExportMenu(this.FindControl<Button>("FullSizeExport"));
    }

    /// <summary>
    /// Same sender and event arguments go straight to the inherited handler.
    /// </summary>
    private void Copy_Click(object? sender, RoutedEventArgs e) => CopyPressed(sender, e);
    private void ExportPng_Click(object? sender, RoutedEventArgs e) => ExportPngPressed(sender, e);
    private void ExportTransparentPng_Click(object? sender, RoutedEventArgs e) => ExportTransparentPngPressed(sender, e);

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
