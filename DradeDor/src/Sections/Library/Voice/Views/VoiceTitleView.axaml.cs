/*
 * Builds the voice title control by loading its markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.Library.Voice.Views;

public partial class VoiceTitleView : UserControl
{
    public VoiceTitleView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads the paired markup into this instance.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
