/*
 * Lays out and drives a photograph import page. During measure it hands the grid width to the view
 * model, fits the tile size to the room the review page leaves, gives up or takes back the advice
 * bar and set picture when a row will not fit, and caps the gallery to whole rows. Wheel turns,
 * the more-below control and scroll changes each report how many tiles are on screen and scrolled
 * past, so the view model's counts follow the viewport. Drops are checked, then passed by payload
 * kind to the view model's absorb methods, and key handlers route Ctrl+A, Ctrl+V and Escape while
 * an overlay blocks them on the tunnel route. Fields such as _measuredForWidth, _fittedFor,
 * _lastGallerySlotHeight and the _roomGivenUp stack carry over between layout passes, so a pass
 * with the same room does not refit.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DradeDor.Controls;
using DradeDor.Theming;
using DradeDor.Sections.NewLikeness.ViewModels;
using DradeDor.Wizard;
using DradeDor.Wizard.FolderBrowsing;

namespace DradeDor.Sections.NewLikeness.Views;

public partial class NewLikenessView : UserControl, IDisposable

{
    /// <summary>
    /// The width fit runs before the base measure, so the view model has been handed the new width
    /// before the children are measured.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        // Only a new, finite width is worth fitting the grid to; repeating a width changes nothing.
        if (!double.IsInfinity(availableSize.Width) && availableSize.Width > 0 &&
            Math.Abs(availableSize.Width - _measuredForWidth) > 0.5)
        {
            // The first width seen is only recorded; each later change of width calls ArmGlides
            // first.
            if (_measuredForWidth > 0)

                ArmGlides();
            // The width is recorded before fitting, so a second measure at the same width does not
            // refit; a change of 0.5 or less, such as 800 to 800.3, counts as the same width.
            _measuredForWidth = availableSize.Width;

            // Only the visible grid is fitted, the review gallery first, and a grid whose items
            // control is not there yet is skipped.
            if (_gallerySlot is { IsEffectivelyVisible: true } && _galleryItems is { } galleryItemsMeasure)
                FitTheGridToItsWidth(GridWidthIn(availableSize.Width), galleryItemsMeasure.ItemCount,
                    _gallerySlot.Bounds.Height);
            else if (_gatheredSlot is { IsEffectivelyVisible: true } && _gatheredItems is { } gatheredItemsMeasure)
                FitTheGridToItsWidth(GridWidthIn(availableSize.Width), gatheredItemsMeasure.ItemCount,
                    _gatheredSlot.Bounds.Height);
        }

        return base.MeasureOverride(availableSize);
    }

    /// <summary>Hands the width a grid was measured at to the view model, once there are items and room to lay them out in.</summary>
    void FitTheGridToItsWidth(double full, int count, double room)
    {
        // With no items or a slot of no height there is nothing to lay out, so the view model
        // keeps its last width.
        if (DataContext is not NewLikenessViewModel viewModel || full <= 0 || count <= 0 || room <= 0)
            return;

        viewModel.ApplyGridWidth(full);
    }

    /// <summary>
    /// Fits the gathered page's card size to the review page's own room.
    /// </summary>
    void FitGatheredTileSizeToReview()
    {
        // A size the user picked is left alone, and nothing is fitted until the review page can be
        // measured.
        if (DataContext is not NewLikenessViewModel viewModel || viewModel.TileSizeChosen || ReviewGalleryRoom() is not { } room)
            return;

        // The fourth argument takes the place that FitTileSizeToTheRoom fills with the row pitch
        // less the tile width; here it is the chrome height plus 8, and the gutter comes off the
        // width.
        var chosen = GalleryFit.ChooseFilling(NewLikenessViewModel.TileSizes, room.Height, room.Width - BandFitGutter, TileCellConverter.ChromeDown + 8);

        // The size is applied only when the choice differs from the current one, so an unchanged
        // size is never applied again.
        if (chosen != (int)viewModel.TileSize)
        {
            // A grid width goes along only when the gathered grid has items and height, otherwise
            // 0; the last measured width is used first, and Bounds.Width only before any width has
            // been recorded.
            var itemsWidth = _gatheredSlot is { } slot && _gatheredItems is { ItemCount: > 0 } && slot.Bounds.Height > 0
                ? GridWidthIn(_measuredForWidth > 0 ? _measuredForWidth : Bounds.Width)
                : 0;
            FitTheBand(() => viewModel.ApplyFittedTileSize(chosen, itemsWidth));
        }
    }

    /// <summary>The width and height the review page leaves its gallery, once the bars and controls around it are taken off.</summary>
    /// <remarks>
    /// The surrounding controls are measured with infinite height, so their own wish is what is taken off.
    /// </remarks>
    Size? ReviewGalleryRoom()
    {
        // Every part of the review page must be present and the choose bar shown; otherwise no
        // room is reported.
        if (_stepHost is null || _commandBar is null || _filterBar is null || _setPicture is null ||
            _gallerySlot is null || _reviewBarLine is null || _chooseBar is null || !_chooseBar.IsEffectivelyVisible)
            return null;

        // The step host's margins are added back, so the width is the full span of the section.
        var width = _stepHost.Bounds.Width + _stepHost.Margin.Left + _stepHost.Margin.Right;
        var height = _stepHost.Bounds.Height;
        if (width <= 0 || height <= 0) return null;

        var sectionMeasure = new Size(width, double.PositiveInfinity);
        var lineHeight = MeasuredHeight(_reviewBarLine, sectionMeasure);
        var above = height - (lineHeight - _chooseBar.DesiredSize.Height)
                           - MeasuredHeight(_commandBar, sectionMeasure)
                           - MeasuredHeight(_filterBar, sectionMeasure)
                           - MeasuredHeight(_setPicture, sectionMeasure)
                           - _gallerySlot.Margin.Top;
        return new Size(width, above);
    }

    /// <summary>
    /// Measures the control at once with the given size and returns the height it asks for; the
    /// control's DesiredSize changes as a side effect.
    /// </summary>
    static double MeasuredHeight(Control control, Size available)
    {
        control.Measure(available);
        return control.DesiredSize.Height;
    }

    /// <summary>Shortens the grid's height slot to the cards that will stand in whole rows, so nothing is ever cut mid-row.</summary>
    /// <remarks>
    /// When not even one row fits, a smaller tile size is tried first; the grid is only capped once the rows are whole.
    /// </remarks>
    void SnapGalleryToWholeRows()
    {
        if (_gallerySlot is null || _gallery is null)
            return;

        // There is nothing to snap while the gallery is hidden or there are no photographs.
        if (!_gallerySlot.IsEffectivelyVisible || !_gallery.IsVisible ||
            DataContext is NewLikenessViewModel { HasPhotographs: false })
            return;

        var slotHeight = _gallerySlot.Bounds.Height;

        // A slot that has measured nothing yet has no room to report and no rows to draw.
        if (slotHeight <= 0)
        {
            // A zero height reports no tiles on screen, then lets HoldARowOfPhotographs weigh a
            // room of zero.
            ReportWhatIsOnScreen(0, RowPitch());
            HoldARowOfPhotographs(0, RowPitch());
            return;
        }

        // The slot shrank: forget the last fit and the cap, so the grid is measured again at the new height.
        if (_lastGallerySlotHeight > 0 && slotHeight < _lastGallerySlotHeight - 0.5)
        {
            // _fittedFor is reset so FitTileSizeToTheRoom does not skip the new height, and the
            // cap is cleared so the gallery is not held at the old whole-row height.
            _fittedFor = default;
            _gallery.ClearValue(Layoutable.MaxHeightProperty);
        }

        _lastGallerySlotHeight = slotHeight;

        var pitch = RowPitch();
        // When a bar was given up or taken back the layout around the slot changes, so the height
        // just read no longer holds and this pass stops.
        if (HoldARowOfPhotographs(slotHeight, pitch)) return;

        FitTileSizeToTheRoom(slotHeight, pitch);
        if (_gallery is ScrollViewer && _galleryItems is { } gridItems)
            FitTheGridToItsWidth(gridItems.ItemCount, slotHeight);

        // The pitch is read again because the tile size may just have changed.
        pitch = RowPitch();
        var reached = SnapToWholeRows(slotHeight, pitch);

        // Not even one whole row fits: try a smaller tile size before capping the grid.
        if (pitch > 0 && reached > 0 && reached < pitch &&
            DataContext is NewLikenessViewModel whole && whole.HasPhotographs)
        {
            // The row pitch less the tile width is handed to the fitting, as in
            // FitTileSizeToTheRoom, together with the slot's height and its width less the gutter.
            var width = pitch - whole.TileWidth;
            var band = GalleryFit.LargestBandFittingOneRowFilling(
                NewLikenessViewModel.TileSizes,
                slotHeight,
                _gallerySlot.Bounds.Width - BandFitGutter,
                width);

            // When a smaller band fits one row it is applied and no cap is set in this pass; a cap
            // that has shrunk to about zero is cleared so the new size can be measured.
            if (band is { } cycle && cycle < (int)whole.TileSize)
            {
                FitTheBand(() => whole.ApplyRescueTileSize(cycle));

                if (_gallery.MaxHeight <= 0.5)
                    _gallery.ClearValue(Layoutable.MaxHeightProperty);
                return;
            }

            else if (band is null && whole.TileSize > NewLikenessViewModel.TileSizes[0])
            {
                FitTheBand(() => whole.ApplyRescueTileSize(NewLikenessViewModel.TileSizes[0]));
                if (_gallery.MaxHeight <= 0.5)
                    _gallery.ClearValue(Layoutable.MaxHeightProperty);
                return;
            }
        }

        // The grid is capped to the reached height and the counts are reported only once the rows
        // are whole.
        CapToWholeRows(_gallery, TilePanel, reached);
        ReportWhatIsOnScreen(reached, pitch);
    }

    /// <summary>Scrolls the gallery down by a page, or a row when it has no viewport yet.</summary>
    internal void RevealPhotographsBelow()
    {
        if (_gallery is not ScrollViewer scroll)
            return;

        // Extent less viewport is the furthest offset; with nothing below there is nothing to do.
        var scrollable = Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height);
        if (scrollable <= 0)
            return;

        // For example, with viewport 400, offset 900 and scrollable 1000, the offset becomes
        // min(1300, 1000) = 1000, the end.
        var step = scroll.Viewport.Height > 0 ? scroll.Viewport.Height : RowPitch();
        if (step <= 0)
            step = scrollable;

        scroll.Offset = new Vector(0, Math.Min(scroll.Offset.Y + step, scrollable));
        // The counts are reported here, straight after the offset is set.
        ReportWhatIsOnScreen(scroll.Viewport.Height, RowPitch());
    }

    void OnMoreBelowReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Only a left-button release reveals more; other buttons pass through unhandled.
        if (e.InitialPressMouseButton != MouseButton.Left)
            return;

        RevealPhotographsBelow();
        e.Handled = true;
    }

    void OnGalleryWheel(object? sender, PointerWheelEventArgs e)
    {
        // A wheel event already handled elsewhere, or a gallery that is not a ScrollViewer, is
        // left alone.
        if (e.Handled || _gallery is not ScrollViewer scroll)
            return;

        var scrollable = Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height);
        if (scrollable <= 0 || e.Delta.Y == 0)
            return;

        // A wheel notch moves a quarter of the viewport.
        var step = scroll.Viewport.Height > 0 ? scroll.Viewport.Height * 0.25 : RowPitch();
        if (step <= 0)
            return;

        // A positive Delta.Y moves the offset toward the top. For example, with a viewport of 400
        // the step is 100, so a notch of 1 at offset 250 moves it to 150.
        var offset = Math.Clamp(scroll.Offset.Y - e.Delta.Y * step, 0, scrollable);
        // A move under half a pixel, as at either end of the range, leaves the event unhandled for
        // others to take.
        if (Math.Abs(offset - scroll.Offset.Y) < 0.5)
            return;

        scroll.Offset = new Vector(0, offset);
        ReportWhatIsOnScreen(scroll.Viewport.Height, RowPitch());
        e.Handled = true;
    }

    void OnGalleryScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Only vertical changes affect the counts.
        if (e.OffsetDelta.Y == 0 && e.ExtentDelta.Y == 0 && e.ViewportDelta.Y == 0)
            return;

        if (_gallery is ScrollViewer scroll)
            ReportWhatIsOnScreen(scroll.Viewport.Height, RowPitch());
    }

    /// <summary>Makes the choose step at least as tall as the page, and tall enough for its last row's floor.</summary>
    void FitChooseStepToThePage()
    {
        if (_chooseScroll is null || _chooseStep is null || !_chooseStep.IsVisible)
            return;

        var available = _chooseScroll.Viewport.Height;

        if (available <= 0)
            return;

        var above = 0.0;
        // Sums the heights of every row but the last, which is the row given the floor.
        for (var row = 0; row < _chooseStep.RowDefinitions.Count - 1; row++)
            above += _chooseStep.RowDefinitions[row].ActualHeight;

        // For example, viewport 600, rows above 250 and floor 400 give a height of 650, taller
        // than the page, so the step scrolls.
        var height = Math.Max(available, above + SlotFloor());
        // NaN means no height is set; a change within half a pixel is skipped, since setting
        // Height starts another layout pass.
        if (double.IsNaN(_chooseStep.Height) || Math.Abs(_chooseStep.Height - height) > 0.5)
            _chooseStep.Height = height;
    }

    /// <summary>The least height the choose step's last row may take, from what it currently shows.</summary>
    double SlotFloor()
    {
        // With the preview open, the floor is the card's height without its strip, plus one
        // FolderPreviewTilePitch and the slot's vertical margins, and never less than
        // ChooseSlotFloor.
        if (_previewCard is { IsVisible: true } card && _previewStrip is { } strip &&
            DataContext is NewLikenessViewModel { Preview.IsOpen: true })
        {
            var measured = card.Bounds.Height - strip.Bounds.Height;
            var margin = _chooseSlot?.Margin ?? default;

            return Math.Max(ChooseSlotFloor, measured + FolderPreviewTilePitch + margin.Top + margin.Bottom);
        }

        var top = _chooseSlot?.Margin.Top ?? 0;

        // Otherwise the gathered grid needs one item pitch of height, or else the empty state
        // needs its own desired height; ChooseSlotFloor is the least in every case.
        if (_gatheredSlot?.IsEffectivelyVisible is true)
            return Math.Max(ChooseSlotFloor, (GatheredPanel?.ItemPitch.Height ?? 0) + top);

        var emptyHeight = _emptyState is not null && _emptyState.IsEffectivelyVisible ? _emptyState.DesiredSize.Height : 0;

        return Math.Max(ChooseSlotFloor, emptyHeight + top);
    }

    /// <summary>Caps the preview strip so the preview card stays within the slot it sits in.</summary>
    void FitPreviewStripToTheSlot()
    {
        if (_chooseSlot is null || _previewCard is null || _previewStrip is null)
            return;

        if (DataContext is not NewLikenessViewModel { Preview.IsOpen: true } || !_previewCard.IsVisible)
        {
            // With the preview closed any cap is removed, so it does not carry over to the next
            // time the preview opens.
            if (!double.IsNaN(_previewStrip.MaxHeight))
                _previewStrip.ClearValue(MaxHeightProperty);
            return;
        }

        if (_chooseSlot.Bounds.Height <= 0 || _previewCard.Bounds.Height <= 0)
            return;

        // The height the card takes beside the strip.
        var over = _previewCard.Bounds.Height - _previewStrip.Bounds.Height;
        if (over <= 0)
            return;

        // For example, slot 500 and a card of 450 whose strip is 300 give an over of 150, so the
        // strip is capped at 350; the cap never goes below FolderPreviewTilePitch.
        var limit = Math.Max(FolderPreviewTilePitch, _chooseSlot.Bounds.Height - over);
        if (double.IsNaN(_previewStrip.MaxHeight) || Math.Abs(_previewStrip.MaxHeight - limit) > 0.5)
            _previewStrip.MaxHeight = limit;
    }

    /// <summary>Picks the tile size that fills the gallery's room, unless the user chose one.</summary>
    /// <remarks>
    /// A room the last pass was already fitted to is not fitted again.
    /// </remarks>
    void FitTileSizeToTheRoom(double available, double pitch)
    {
        if (DataContext is not NewLikenessViewModel viewModel || viewModel.TileSizeChosen)
            return;

        var width = _gallerySlot?.Bounds.Width ?? 0;
        var measured = TilePanel?.ItemPitch ?? default;

        // Nothing is fitted until the panel has a measured item width and the slot has a width.
        if (pitch <= 0 || width <= 0 || measured.Width <= 0)
            return;

        if (Math.Abs(_fittedFor.Width - width) <= 0.5 && Math.Abs(_fittedFor.Height - available) <= 0.5)
            return;

        // The room is recorded before fitting, so a layout pass started by the new size at the
        // same room returns early.
        _fittedFor = new Size(width, available);

        var fitted = GalleryFit.ChooseFilling(
            NewLikenessViewModel.TileSizes,
            available,
            width - BandFitGutter,
            pitch - viewModel.TileWidth);
        FitTheBand(() => viewModel.ApplyFittedTileSize(fitted));
    }

    /// <summary>Gives up the advice bar, then the set picture, while the gallery cannot hold enough of a row, and takes them back once it can.</summary>
    bool HoldARowOfPhotographs(double available, double pitch)
    {
        // Returns true only when a bar was given up or taken back, which tells
        // SnapGalleryToWholeRows to stop this pass.
        if (pitch <= 0 || this.FindControl<Grid>("ReviewStep") is not { } step ||
            this.FindControl<Control>("SetWantBar") is not { } bar ||
            this.FindControl<Control>("SetPicture") is not { } picture)
        {
            return false;
        }

        // With the filters open a whole row is needed, otherwise half of one.
        double needed = DataContext is NewLikenessViewModel viewModel && viewModel.IsFilterOpen && viewModel.HasFilters
            ? pitch
            : pitch / 2;

        // One part is given up per call: the advice bar first while step.Tag is null, then the set
        // picture. The freed height, margins included, is pushed so it can be weighed before that
        // part is taken back.
        if (available < needed)
        {
            Control? card = step.Tag is null && bar.IsVisible && bar.Bounds.Height > 0 ? bar :
                step.Tag is not SummaryGivenUp && picture.Bounds.Height > 0 ? picture : null;
            if (card is null)
                return false;

            _roomGivenUp.Push(card.Bounds.Height + card.Margin.Top + card.Margin.Bottom);
            step.Tag = ReferenceEquals(card, bar) ? AdviceGivenUp : SummaryGivenUp;
            return true;
        }

        // For example, pitch 200 with no filters needs 100. Room 60 gives up a bar of 90; later
        // room 150 keeps it, since 150 - 90 = 60 is under 100, and room 200 takes it back, since
        // 110 reaches 100.
        if (_roomGivenUp.TryPeek(out var height) && available - height >= needed)
        {
            _roomGivenUp.Pop();
            // The last part given up is taken back first; if the set picture comes back while the
            // advice bar is still given up, Tag returns to AdviceGivenUp, otherwise to null.
            step.Tag = step.Tag is SummaryGivenUp && _roomGivenUp.Count > 0 ? AdviceGivenUp : null;
            return true;
        }

        return false;
    }

    /// <summary>The count of tiles the viewport shows at once; null while no pitch is measured yet.</summary>
    internal static int? VisibleTileCount(double height, double width, double rowPitch, double itemWidth)
    {
        // Null, not 0, means no pitch has been measured yet, so callers can tell "unknown" from
        // "none fit".
        if (rowPitch <= 0 || itemWidth <= 0)
            return null;

        // The whole rows that fit, each a row-pitch of height, times the whole columns across.
        var columns = (int)Math.Floor((width + 0.5) / itemWidth);
        var rows = (int)Math.Floor((height + 0.5) / rowPitch);

        return columns <= 0 || rows <= 0 ? 0 : columns * rows;
    }

    /// <summary>The tiles scrolled past in whole row-pitches; a view scrolled all the way to its end counts every tile drawn.</summary>
    internal static int TilesScrolledPast(double offsetY, double extentHeight, double viewportHeight, double rowPitch, double width, double itemWidth, int drawn)

    {
        if (drawn <= 0)
            return 0;

        var scrollable = Math.Max(0, extentHeight - viewportHeight);
        // Within half a pixel of the end counts as the end, so a last partial row is counted as
        // scrolled past too.
        if (scrollable > 0 && offsetY >= scrollable - 0.5)
            return drawn;

        if (rowPitch <= 0 || itemWidth <= 0 || offsetY <= 0)
            return 0;

        var columns = (int)Math.Floor((width + 0.5) / itemWidth);
        // For example, offset 320, pitch 150 and 4 columns give 2 rows above, so 8 tiles.
        var rowsAbove = (int)Math.Floor((offsetY + 0.5) / rowPitch);

        return columns <= 0 ? 0 : columns * Math.Max(0, rowsAbove);
    }

    /// <summary>Tells the view model how many photographs the screen shows, how many are scrolled past and which are realized.</summary>
    void ReportWhatIsOnScreen(double galleryHeight, double rowPitch)
    {
        if (DataContext is not NewLikenessViewModel viewModel)
            return;

        var scrollOffsetY = 0.0;
        var scrollExtentHeight = 0.0;
        var scrollViewportHeight = 0.0;

        // A gallery that is not a ScrollViewer leaves offset, extent and viewport at zero, so no
        // tile counts as scrolled past.
        if (_gallery is ScrollViewer scroll)
        {
            scrollOffsetY = scroll.Offset.Y;
            scrollExtentHeight = scroll.Extent.Height;
            scrollViewportHeight = scroll.Viewport.Height;
        }

        viewModel.ReportRowCapacity(
            VisibleTileCount(galleryHeight, ItemsWidth(), rowPitch, ItemWidth()),
            TilesScrolledPast(scrollOffsetY, scrollExtentHeight, scrollViewportHeight, rowPitch, ItemsWidth(), ItemWidth(), viewModel.Tiles.Count));

        if (TilePanel is { } wrap)

            viewModel.ReportRealizedRange(wrap.FirstRealizedIndex, wrap.LastRealizedIndex);
    }

    double ItemsWidth() =>
        _galleryItems?.Bounds.Width ?? 0;

    /// <summary>
    /// The panel's measured pitch width is used first; before it has one, the widest realized
    /// container's desired width is used, or 0 when none are realized.
    /// </summary>
    double ItemWidth() =>
        (TilePanel?.ItemPitch.Width ?? 0) is > 0 and var panelWidth ? panelWidth :
        _galleryItems is null ? 0 : _galleryItems.GetRealizedContainers().Aggregate(0d, (widest, container) => Math.Max(widest, container.DesiredSize.Width));

    void OnStartGuardTapped(object? sender, TappedEventArgs e)
    {
        // A tap on the Start button, or on anything inside it, passes through; any other tap runs
        // the view model's ExplainRefusalCommand.
        if (e.Source is Visual { } control && this.FindControl<Button>("Start") is { } start)
        {
            if (ReferenceEquals(control, start) || start.IsVisualAncestorOf(control))
                return;
        }

        if (DataContext is NewLikenessViewModel { ExplainRefusalCommand: var explainRefusalCommand })
            explainRefusalCommand.Execute(null);
    }

    void OnDragOver(object? sender, DragEventArgs e)
    {
        var accepts = Acceptable(e);
        // Copy is offered only when the view model can accept photographs and the data offers
        // something DroppedPayload can read, and the drag-over flag follows the same answer.
        e.DragEffects = accepts ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;

        SetDragOver(accepts);
    }

    void OnDragLeave(object? sender, DragEventArgs e) => SetDragOver(false);

    void SetDragOver(bool over)
    {
        if (DataContext is NewLikenessViewModel viewModel)
            viewModel.IsDragOver = over;
    }

    async void OnDrop(object? sender, DragEventArgs e)
    {
        // The event is handled and the flag cleared before any await, so the drop highlight ends
        // even when the import is refused.
        e.Handled = true;
        SetDragOver(false);

        // A drop that comes during an import is ignored.
        if (DataContext is not NewLikenessViewModel viewModel || viewModel.IsImporting)
            return;

        // No agreement, no import: the drop area says why before anything moves.
        if (viewModel.RefuseUnlessAgreed())
            return;

        if (DroppedPayload.Read(e.DataTransfer, viewModel.DroppedFilePromise) is not { } payload)
        {
            viewModel.NoteDropCameToNothing();
            return;
        }

        // Payload kinds are tried in a fixed order: files, a promised file, raw bytes, a drawn
        // image, then an address to fetch. The first one present wins, and a payload with none of
        // them reports that the drop came to nothing.
        if (payload.Files is { Count: > 0 } files)
            await viewModel.AbsorbFilesAsync(files);
        else if (payload.Promised is { } promised)
            await viewModel.AbsorbPromisedAsync(promised);
        else if (payload.Bytes.Length > 0)
            await viewModel.AbsorbBytesAsync(payload.Bytes, payload.Extension, payload.Stem);
        else if (payload.Drawn is { } drawn)
        {
            // The drawn image is disposed once it has been absorbed, even if absorbing throws.
            using (drawn)
                await viewModel.AbsorbDrawnAsync(drawn, payload.Extension, payload.Stem);
        }
        else if (payload.Fetch is { } url)
            await viewModel.AbsorbFetchedAsync(url, payload.Referer);
        else
            viewModel.NoteDropCameToNothing();
    }

    /// <summary>
    /// Runs on the tunnel route, before the controls beneath see the key; only Ctrl+A and Ctrl+V
    /// are swallowed, and other keys pass on.
    /// </summary>
    void OnTopLevelKeyDownTunnel(object? sender, KeyEventArgs e)
    {
        // While an overlay stands in, the page's own shortcuts must not reach the controls beneath it.

        if (!NoticeOverlay.StandsIn(_keyed) && !ImageViewerOverlay.StandsIn(_keyed))
            return;

        if (IsScreenWideShortcut(e))
            e.Handled = true;
    }

    async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (NoticeOverlay.StandsIn(_keyed) || ImageViewerOverlay.StandsIn(_keyed))
            return;

        // Escape with a tile menu open closes the menu and goes no further.
        if (DataContext is NewLikenessViewModel viewModel && e.Key == Key.Escape && viewModel.IsTileContextOpen)
        {
            e.Handled = true;
            viewModel.CloseTileContextCommand.Execute(null);
            return;
        }

        // A tile menu left open keeps the page's shortcuts to itself.
        if (DataContext is NewLikenessViewModel outside && outside.IsTileContextOpen)
            return;

        // Ctrl+A selects all visible photographs only on the review step with photographs; with
        // Alt or Shift held it is not this shortcut.
        if (e.Key == Key.A && e.KeyModifiers.HasFlag(KeyModifiers.Control) && !e.KeyModifiers.HasFlag(KeyModifiers.Alt) &&
            !e.KeyModifiers.HasFlag(KeyModifiers.Shift) && DataContext is NewLikenessViewModel { HasPhotographs: true, IsReviewStep: true } gallery)
        {
            e.Handled = true;
            gallery.SelectAllVisiblePhotographsCommand.Execute(null);
            return;
        }

        // Ctrl+V pastes from the top level's clipboard; unlike Ctrl+A, it still counts with Alt or
        // Shift held.
        if (e.Key != Key.V || !e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
            DataContext is not NewLikenessViewModel pasting ||
            TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
            return;

        e.Handled = true;
        await pasting.PasteCommand.ExecuteAsync(clipboard);
    }

    /// <summary>Whether the keys are Ctrl + A (without Alt or Shift) or Ctrl + V, the page's own shortcuts.</summary>
    static bool IsScreenWideShortcut(KeyEventArgs e) =>
        e.KeyModifiers.HasFlag(KeyModifiers.Control) && (e.Key == Key.A && !e.KeyModifiers.HasFlag(KeyModifiers.Alt)
            && !e.KeyModifiers.HasFlag(KeyModifiers.Shift) || e.Key == Key.V);

    bool Acceptable(DragEventArgs e) =>
        DataContext is NewLikenessViewModel viewModel
        && viewModel.CanAcceptPhotographs
        && DroppedPayload.Offers(e.DataTransfer, viewModel.DroppedFilePromise);

    /// <summary>Opens the tile menu at the pointer, or at the photograph for a keyboard request.</summary>
    void OnTileContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (DataContext is not NewLikenessViewModel viewModel
            || (sender as Control)?.DataContext is not NewLikenessTileViewModel tile)
            return;

        e.Handled = true;
        // _menuAt holds only while OpenTileContext runs: the pointer position, or for a keyboard
        // request with no pointer the point from AtThePhotograph. It is cleared right after.
        _menuAt = e.TryGetPosition(this, out var pointer) ? pointer : AtThePhotograph(sender as Control);
        viewModel.OpenTileContext(tile);
        _menuAt = null;
    }
}
