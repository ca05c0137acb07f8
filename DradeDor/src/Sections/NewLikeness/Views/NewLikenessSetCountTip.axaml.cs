/*
 * Code-behind for the set-count tooltip card, whose constructor only loads its markup layout.
 */
using Avalonia.Controls;

namespace DradeDor.Sections.NewLikeness.Views;

public partial class NewLikenessSetCountTip : UserControl {
    public NewLikenessSetCountTip() {
        InitializeComponent();
    }
}
