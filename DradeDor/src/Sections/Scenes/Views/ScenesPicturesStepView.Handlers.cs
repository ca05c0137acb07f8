/*
 * Handlers for the pictures step: a new data context is passed on to Watch, scroll and layout
 * changes both re-measure the strip, and the fold's height toggles the narrow class. Export and
 * cancel go to the view model's commands. Joining the visual tree starts the ledger ticker and
 * queues marking the picture in hand; leaving it stops the ticker and any fading.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DradeDor.Controls;
using Calletec.Worker;

namespace DradeDor.Sections.Scenes.Views;

public partial class ScenesPicturesStepView : UserControl
{
    private void WatchNewDataContext(object? sender, EventArgs e)
    {
        // A context that is not a ScenesViewModel reaches Watch as null.
        Watch(DataContext as ScenesViewModel);
    }

    private void StripScrolled(object? sender, ScrollChangedEventArgs e)
    {
        MeasureTheStrip();
    }

    // The "narrow" class rides the fold's height: it says whether
    // there is room for the tall well.
    private void FoldSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        this.FindControl<Border>(MakingFrameName)?.Classes.Set("narrow", e.NewSize.Height < TallWell);
    }

    private void AskToExportPictureInHand(object? sender, EventArgs e)
    {
        if (DataContext is ScenesViewModel viewModel)
        {
            var picture = viewModel.PictureInHand;
            // With no picture in hand, no command runs.
            if (picture != null)
                viewModel.AskExportSceneCommand.Execute(picture);
        }
    }

    // Only an export that is still waiting for its path can be called off;
    // one already writing runs to its end.
    private void CancelPendingExport(object? sender, EventArgs e)
    {
        if (DataContext is ScenesViewModel viewModel
            && viewModel.PendingExportPath != null
            && !viewModel.IsExporting)
        {
            viewModel.CancelExportSceneCommand.Execute(null);
        }
    }

    private void StripLayoutUpdated(object? sender, EventArgs e)
    {
        MeasureTheStrip();
    }

    private void AttachedToTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        StartTickingTheLedger();
        // Loaded priority delays the marking until pending layout has run, rather than doing it
        // inside the attach event.
        Dispatcher.UIThread.Post(MarkThePictureInHand, DispatcherPriority.Loaded);
    }

    private void DetachedFromTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // This pairs with the start on attach, so a page out of the tree stops ticking.
        StopTickingTheLedger();
        StopFading();
    }
}
