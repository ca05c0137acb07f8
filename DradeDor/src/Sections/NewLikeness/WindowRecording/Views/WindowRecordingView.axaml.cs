/*
 * Loads the recording screen's markup, whose compiled bindings drive every control.
 */
using Avalonia.Controls;

namespace DradeDor.Sections.NewLikeness.WindowRecording.Views;

public sealed partial class WindowRecordingView : UserControl
{
    public WindowRecordingView()
    {
        // Builds the controls declared in the paired markup.
        InitializeComponent();
    }
}
