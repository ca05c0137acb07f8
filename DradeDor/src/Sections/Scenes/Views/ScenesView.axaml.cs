/*
 * Handles keyboard and display events for the scenes screen. A tunnelling ESC handler cancels a
 * pending export if there is one, and otherwise cancels any likeness renames, one prompt per key
 * press. When the view is attached to the visual tree it calls the view model's Shown and
 * subscribes to the top level's scaling changes, which re-pull image bindings. Detaching
 * unsubscribes from that same top level.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using System;
using System.Linq;

namespace DradeDor.Sections.Scenes.Views;

// The Scenes screen. Renders one step at a time — Frame, Scene, or Pictures — into a single
// content host, with the step bar anchored at the bottom. ESC backs out of a pending export
// first, then out of any renaming in progress.
public partial class ScenesView : UserControl
{
    /// <summary>
    /// The top level subscribed to on attach, kept so that detaching removes the handler from that
    /// same instance.
    /// </summary>
    private TopLevel? _scaledBy;

    public ScenesView()
    {
        InitializeComponent();

        ZoomCursor.EnsureReady();

        // Tunnel routing lets this handler see ESC before descendants such as rename boxes do, and
        // keys already marked handled are skipped.
        AddHandler(KeyDownEvent, Escape_KeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    private void Escape_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DataContext is not ScenesViewModel viewModel)
            return;

        // One ESC per open prompt, inner action first: an export question backs out before any
        // renaming on the same screen.
        if (viewModel.PendingExportPath is not null)
        {
            if (viewModel.CancelExportSceneCommand.CanExecute(null))
            {
                viewModel.CancelExportSceneCommand.Execute(null);
                e.Handled = true;
            }
            // Returns even when the command cannot execute, so renames are never cancelled while
            // an export is pending; ESC then stays unhandled.
            return;
        }

        if (viewModel.Likenesses.Any(likeness => likeness.IsRenaming))
        {
            viewModel.CancelRenames();
            e.Handled = true;
        }
    }

    // We rely on Binding to load all the pictures and other images over the lifetime of the view,
    // but some of the system-level effects *DON'T* refresh the bindings (the scaling percentage, for
    // instance). This event handles refreshing the pictures on scaling events, just in case.
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        (DataContext as ScenesViewModel)?.Shown();

        // May be null when no top level is found, in which case scaling changes are not followed.
        _scaledBy = TopLevel.GetTopLevel(this);
        if (_scaledBy is not null)
            _scaledBy.ScalingChanged += OnScalingChanged;
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        if (_scaledBy is not null)
        {
            _scaledBy.ScalingChanged -= OnScalingChanged;
            _scaledBy = null;
        }

        base.OnDetachedFromVisualTree(e);
    }

    private void OnScalingChanged(object? sender, EventArgs e)
    {
        foreach (var element in this.GetVisualDescendants())
        {
            if (element is Image image)
            {
                // UpdateTarget re-reads the bound value into Source, and images with no binding
                // yield null and are left alone.
                BindingOperations.GetBindingExpressionBase(image, Image.SourceProperty)?.UpdateTarget();
                continue;
            }

            // Same refresh for image brushes.
            if (element is Shape shape && shape.Fill is ImageBrush brush)
                BindingOperations.GetBindingExpressionBase(brush, ImageBrush.SourceProperty)?.UpdateTarget();
        }
    }
}
