/*
 * Code-behind for the recording footer bar; it only loads the XAML layout, whose controls bind to
 * WindowRecordingViewModel.
 */
using Avalonia.Controls;

namespace DradeDor.Sections.NewLikeness.WindowRecording.Views;

public sealed partial class WindowRecordingBarView : UserControl
{
    public WindowRecordingBarView()
    {
        // Builds the controls declared in the markup.
        InitializeComponent();
    }
}
