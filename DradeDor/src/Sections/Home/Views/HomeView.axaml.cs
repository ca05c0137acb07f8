/*
 * The home screen's view; everything it shows comes from HomeViewModel through bindings.
 */
using Avalonia.Controls;

namespace DradeDor.Sections.Home.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
