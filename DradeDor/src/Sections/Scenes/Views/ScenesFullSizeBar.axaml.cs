/*
 * Loads the bar's markup and passes its export and copy clicks to the shared base class.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.Scenes.Views;
/// <summary>A full-size portrait's own title strip: what it is, when made, how it matches.</summary>
public partial class ScenesFullSizeBar : ScenesFullSizeDetails
{
    public ScenesFullSizeBar()
    {
        InitializeComponent();
        // Must follow InitializeComponent, because the export button exists only once the markup
        // is loaded.
        WireExportMenu(this.FindControl<Button>("FullSizeExport"));
    }

    /// <summary>
    /// The markup's Click attributes name these handlers, and each one forwards to the base class.
    /// </summary>
    void Copy_Click(object? sender, RoutedEventArgs e) => CopyPressed(sender, e);
    void ExportPng_Click(object? sender, RoutedEventArgs e) => ExportPngPressed(sender, e);
    void ExportTransparentPng_Click(object? sender, RoutedEventArgs e) => ExportTransparentPngPressed(sender, e);

    void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
