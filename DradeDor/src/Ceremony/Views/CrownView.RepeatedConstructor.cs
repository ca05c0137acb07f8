/*
 * Code-behind for the crown screen; its constructor only loads the XAML layout.
 */
using Avalonia.Controls;

namespace DradeDor.Ceremony.Views;

public partial class CrownView : UserControl
{
    public CrownView()
    {
        InitializeComponent();
    }
}
