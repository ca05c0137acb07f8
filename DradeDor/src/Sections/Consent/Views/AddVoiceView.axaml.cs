/*
 * The add-voice part tab: the voice consent for one likeness, then Next. Built from its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.Consent.Views;

public partial class AddVoiceView : UserControl
{
    public AddVoiceView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
