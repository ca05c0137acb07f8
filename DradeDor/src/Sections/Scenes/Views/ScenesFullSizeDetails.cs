/*
 * Shows an open scene picture at full size and lets the user copy it or export it. Two static
 * templates build the full-size pane and its bar for a ScenesViewModel. Each handler reads the
 * view model and its OpenScene from DataContext at the moment it runs, and does nothing if either
 * is missing. Copy and export both run through the view model's RunPictureActionAsync with a
 * message for failure, and call the swappable delegates. The export menu only requests and cancels
 * exports after WireExportMenu has been called with the export button.
 */
namespace DradeDor.Sections.Scenes.Views;

using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;

/// <summary>
/// The expanded detail view. <see cref="PaneTemplate"/> and <see cref="BarTemplate"/> build the full-size
/// pane and its bar. Asking to export opens the export menu and asks the worker for the picture then;
/// closing the menu without choosing discards the request. Copy and Export hand the open picture to the
/// picture actions.
/// </summary>
public class ScenesFullSizeDetails : UserControl
{
    /// <summary>
    /// The template is static and shared by every instance, and each use builds a new pane without
    /// reading the data item.
    /// </summary>
    public static IDataTemplate PaneTemplate { get; } =
        new FuncDataTemplate<ScenesViewModel>(static (_, _) => new ScenesFullSizePane());

    public static IDataTemplate BarTemplate { get; } =
        new FuncDataTemplate<ScenesViewModel>(static (_, _) => new ScenesFullSizeBar());

    protected void WireExportMenu(Button? export)
    {
        // A null button, or a flyout that is not a MenuFlyout, leaves nothing wired, and no error
        // is raised.
        if (export?.Flyout is not MenuFlyout flyout)
        {
            return;
        }

        // The export menu asks the worker for the picture to export; closing it
        // without choosing a format discards the request.
        flyout.Opening += (_, _) =>
        {
            if (DataContext is ScenesViewModel vm && vm.OpenScene is { } scene)
            {
                vm.AskExportSceneCommand.Execute(scene);
            }
        };
        flyout.Closed += (_, _) =>
        {
            // The request is cancelled only when one is pending and no export is running. A
            // request whose export has started survives the close.
            if (DataContext is ScenesViewModel { PendingExportPath: not null, IsExporting: false } pending)
            {
                pending.CancelExportSceneCommand.Execute(null);
            }
        };
    }

    // Seams that tests can swap for a fake.
    internal Func<Control, ScenesViewModel, SceneImage, Task> CopyPictureAsync { get; set; } =
        ScenePictureActions.CopyAsync;

    internal Func<Control, ScenesViewModel, SceneImage, SceneExportFormat, Task> ExportPictureAsync { get; set; } =
        ScenePictureActions.ExportAsync;

    protected async void CopyPressed(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ScenesViewModel vm || vm.OpenScene is not { } picture)
        {
            return;
        }

        // ConfigureAwait(true) resumes on the UI thread, because this async void handler runs from
        // a UI event.
        await vm.RunPictureActionAsync(() => this.CopyPictureAsync(this, vm, picture), "The scene could not be copied.")
            .ConfigureAwait(true);
    }

    protected async void ExportPngPressed(object? sender, RoutedEventArgs e)
    {
        await this.ExportAsync(SceneExportFormat.Png).ConfigureAwait(true);
    }

    protected async void ExportTransparentPngPressed(object? sender, RoutedEventArgs e)
    {
        await this.ExportAsync(SceneExportFormat.TransparentPng).ConfigureAwait(true);
    }

    /// <summary>
    /// Both export handlers share this method and differ only in format. Its failure message
    /// differs from the one copying uses.
    /// </summary>
    private async Task ExportAsync(SceneExportFormat format)
    {
        if (DataContext is not ScenesViewModel vm || vm.OpenScene is not { } picture)
        {
            return;
        }

        await vm.RunPictureActionAsync(
            () => this.ExportPictureAsync(this, vm, picture, format),
            "The copy could not be saved.").ConfigureAwait(true);
    }
}
