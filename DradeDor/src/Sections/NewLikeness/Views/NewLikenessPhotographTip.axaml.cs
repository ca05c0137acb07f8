/*
 * Loads the hover card's markup, which binds to the photograph's verdict and file name.
 */
using Avalonia.Controls;

namespace DradeDor.Sections.NewLikeness.Views;

public partial class NewLikenessPhotographTip : UserControl
{
    public NewLikenessPhotographTip()
    {
        InitializeComponent();
    }
}
