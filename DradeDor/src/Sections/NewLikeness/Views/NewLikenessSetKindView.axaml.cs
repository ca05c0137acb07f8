/*
 * Code-behind whose constructor loads the category view's XAML layout.
 */
using Avalonia.Controls;

namespace DradeDor.Sections.NewLikeness.Views;
public partial class NewLikenessSetKindView : UserControl
{
    public NewLikenessSetKindView()
    {
        InitializeComponent();
    }
}
