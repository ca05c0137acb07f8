/*
 * Code-behind for the scene step that keeps the prompt box's focus and caret in step with the
 * viewmodel. On each DataContext change it moves its subscriptions from the old ScenesViewModel to
 * the new one. A focus request then focuses the box with all text selected, while a used idea
 * focuses it with the caret at the end. Both are queued on the UI thread rather than run inside
 * the event. Width changes go to ScenesStepWidth.Apply along with the picture pane.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace DradeDor.Sections.Scenes.Views;

/// <summary>
/// The Scenes section's Scene step: the prompt box, the ideas and where the
/// run is made, beside the pictures.
/// </summary>
public partial class ScenesSceneStepView : UserControl
{
    private const string SceneBoxName = "ScenePromptBox";
    /// <summary>
    /// Holds the viewmodel whose events are hooked, so they can be unhooked when the DataContext
    /// changes.
    /// </summary>
    private ScenesViewModel? _watched;

    public ScenesSceneStepView()
    {
        InitializeComponent();

        // A DataContext that is not a ScenesViewModel becomes null, which only unhooks the
        // previous one.
        DataContextChanged += (_, _) => Watch(DataContext as ScenesViewModel);
    }

    /// <summary>
    ///   Passes the new width on, so the step can lay the pictures out beside
    ///   the prompt or under it.
    /// </summary>
    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);

        ScenesStepWidth.Apply(this, e.NewSize.Width, this.FindControl<ScenesPicturePane>("ScenePane"));
    }

    /// <summary>
    ///   Follows the current viewmodel's requests to focus the prompt box,
    ///   and lets go of the previous one.
    /// </summary>
    private void Watch(ScenesViewModel? vm)
    {
        // Returning on the same instance keeps each handler from being added twice.
        if (ReferenceEquals(_watched, vm))
        {
            return;
        }

        if (_watched is not null)
        {
            _watched.SceneBoxFocusRequested -= OnSceneBoxFocusRequested;
            _watched.IdeaUsed -= OnIdeaUsed;
        }

        _watched = vm;

        if (_watched is not null)
        {
            _watched.SceneBoxFocusRequested += OnSceneBoxFocusRequested;
            _watched.IdeaUsed += OnIdeaUsed;
        }
    }

    /// <summary>
    /// Posting at Loaded priority runs the focus after the raising code has finished, not inside
    /// its event.
    /// </summary>
    private void OnSceneBoxFocusRequested(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        if (this.FindControl<TextBox>(SceneBoxName) is { } box)
        {
            box.Focus(NavigationMethod.Tab);
            // Selecting everything lets new typing replace the whole prompt.
            box.SelectAll();
        }
    }, DispatcherPriority.Loaded);

    private void OnIdeaUsed(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        if (this.FindControl<TextBox>(SceneBoxName) is { } box)
        {
            box.Focus(NavigationMethod.Tab);
            box.ClearSelection();
            // The caret goes after the filled-in text; a null Text puts it at 0.
            box.CaretIndex = box.Text?.Length ?? 0;
        }
    }, DispatcherPriority.Loaded);

    private void ScenePromptBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+A selects the whole prompt; with Alt or Shift held the key is left alone.
        if (sender is TextBox { } box
            && e.Key == Key.A
            && e.KeyModifiers.HasFlag(KeyModifiers.Control)
            && !e.KeyModifiers.HasFlag(KeyModifiers.Alt)
            && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            box.SelectAll();
            e.Handled = true;
        }
    }
}
