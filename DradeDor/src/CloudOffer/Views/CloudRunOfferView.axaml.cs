/*
 * Code-behind for the cloud run offer screen; it builds the control by loading its XAML when the
 * view is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.CloudOffer.Views;

/// <summary>
/// Совместимый Avalonia код-бихайнд для <see cref="CloudRunOfferView"/>.
/// </summary>
public class CloudRunOfferView : UserControl
{
    /// <summary>
    /// Создаёт представление и загружает его XAML.
    /// </summary>
    public CloudRunOfferView()
    {
        // This call uses the default argument true, so the markup always loads here.
        InitializeComponent();
    }

    /// <summary>
    /// Загружает XAML экрана.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
