/*
 * Builds the header control by loading its paired XAML markup, which creates the three buttons,
 * when the control is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace DradeDor.Ceremony.Passage.Views;
public partial class CalletecCloudRunHeaderView : UserControl
{
    public CalletecCloudRunHeaderView()
    {
        InitializeComponent();
    }
private void InitializeComponent()
{
AvaloniaXamlLoader.Load(this);
}
}
