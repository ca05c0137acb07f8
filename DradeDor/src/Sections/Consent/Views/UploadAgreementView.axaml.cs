/*
 * Code-behind that builds the agreement checkbox and policy links from markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.Consent.Views;

public partial class UploadAgreementView : UserControl
{
    public UploadAgreementView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Populates this instance from its paired XAML.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
