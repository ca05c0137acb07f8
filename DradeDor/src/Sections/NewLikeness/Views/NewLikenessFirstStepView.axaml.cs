/*
 * Code-behind for the new likeness first step; it only loads its markup.
 */
using Avalonia.Controls;

namespace DradeDor.Sections.NewLikeness.Views;

public partial class NewLikenessFirstStepView : UserControl
{
    public NewLikenessFirstStepView() { InitializeComponent(); }
}
