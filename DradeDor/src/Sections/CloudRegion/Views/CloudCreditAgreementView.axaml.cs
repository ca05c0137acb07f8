/*
 * Builds the consent view by loading its XAML layout, whose checkbox and Continue button bind to
 * the DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.CloudRegion.Views;

public partial class CloudCreditAgreementView : UserControl
{
    public CloudCreditAgreementView() { InitializeComponent(); }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
