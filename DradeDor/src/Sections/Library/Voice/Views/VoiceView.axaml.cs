/*
 * User control whose constructor builds its visual tree by loading its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using DradeDor.Controls;

namespace DradeDor.Sections.Library.Voice.Views;

public partial class VoiceView : UserControl
{
    public VoiceView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
