/*
 * Handles the window picker click: flips the view model's picker-open flag, then runs its scroll
 * and refresh commands.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using Avalonia.Interactivity;
using DradeDor.Sections.NewLikeness.WindowRecording.ViewModels;

namespace DradeDor.Sections.NewLikeness.WindowRecording.Views;

public sealed partial class WindowRecordingView : UserControl
{
    private void WindowPicker_OnClick(object? sender, RoutedEventArgs e)
    {
        // Without the expected view model as DataContext, the click does nothing and stays
        // unhandled.
        if (DataContext is not WindowRecordingViewModel viewModel)
        {
            return;
        }

        viewModel.IsPickerOpen = !viewModel.IsPickerOpen;
        viewModel.ScrollCommand.Execute(null);
        viewModel.RefreshCommand.Execute(null);
        e.Handled = true;
    }
}
