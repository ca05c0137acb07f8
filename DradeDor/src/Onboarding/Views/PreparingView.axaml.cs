using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;

namespace DradeDor.Onboarding.Views;

public partial class PreparingView : global::Avalonia.Controls.UserControl
{
    /// <summary>Loads the setup screen's markup (PreparingView.axaml).</summary>
    public PreparingView()
    {
        InitializeComponent();
    }
}
