/*
 * Runs a full-window photo viewer over the window, driven by an ImageViewerViewModel found in the
 * data context and followed through its PropertyChanged events. Escape and presses on the dark
 * background step back: an open correction is cancelled first, and only then is the viewer closed.
 * A left mouse drag pans a magnified photograph within its scroll room, and a zoom's landing
 * offset is written again on each panner layout until it holds, for up to eight tries. Entrance
 * and exit run a layer fade and a frame growth from the originating photo, each under its own
 * cancellation token, and the departure is handed to the view model to run on close. Keyboard
 * focus follows tips, ruler marks and the correction panel, the layer takes a compact layout on
 * narrow widths, and the sharpen controls are rebuilt whenever the photo or its set changes.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Threading;
using DradeDor.Motion;
using DradeDor.Themes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;

namespace DradeDor.Controls;

public partial class ImageViewerOverlay : UserControl, IDisposable
{
    /// <summary>
    /// Closes the tip a focus change leaves behind: once neither the control
    /// that lost focus nor the tip's carrier holds the keyboard, the
    /// carrier's tip is closed.
    /// </summary>
    private void OnTipLostFocus(object? sender, FocusChangedEventArgs e)
    {
        // Nothing is closed unless the event source is a control and TipCarrier yields a carrier
        // control for the sender and that source.
        if (e.Source is not Control focused || TipCarrier(sender, focused) is not Control carrier)
        {
            return;
        }

        // The new focus has landed by the time the request runs.
        Dispatcher.UIThread.Post(() =>
        {
            // Both checks must fail: focus moving from the mark into its carrier, or from the
            // carrier into the mark, keeps the tip open.
            if (!focused.IsKeyboardFocusWithin && !carrier.IsKeyboardFocusWithin)
            {
                ToolTip.SetIsOpen(carrier, false);
            }
        });
    }

    /// <summary>Lays a check's ruler over the magnified photo under the pointer.</summary>
    private void OnMarkPointerEntered(object? sender, PointerEventArgs e) => Rule(sender, true);

    /// <summary>Takes the ruler back when the pointer leaves, unless the mark still holds the keyboard.</summary>
    private void OnMarkPointerExited(object? sender, PointerEventArgs e) =>
        Rule(sender, (sender as Control)?.IsKeyboardFocusWithin == true);

    /// <summary>
    /// A delegated got-focus: the overlay's tip handling, then the same ruler
    /// the pointer enter lays.
    /// </summary>
    private void OnMarkGotFocus(object? sender, FocusChangedEventArgs e)
    {
        OnTipGotFocus(sender, e);
        // Laying is unconditional here; the pointer exit later keeps the ruler while the keyboard
        // holds the mark. Traced: pointer enters (true), focus arrives (true), pointer leaves but
        // focus stays (true), focus leaves with the pointer gone (false).
        Rule(sender, true);
    }

    /// <summary>
    /// A delegated lost-focus: the tip handling, then the ruler, yielding to
    /// a pointer still standing on the mark.
    /// </summary>
    private void OnMarkLostFocus(object? sender, FocusChangedEventArgs e)
    {
        OnTipLostFocus(sender, e);
        // Mirrors the pointer exit, so the ruler stays down while either the pointer or the
        // keyboard is on the mark.
        Rule(sender, (sender as Control)?.IsPointerOver == true);
    }

    /// <summary>
    /// Writes the ruling state the pointer and the keyboard share. Only
    /// checks that lay the ruler carry it, found through their data context.
    /// </summary>
    private void Rule(object? sender, bool laying)
    {
        // Marks whose check does not lay the ruler leave IsRuling as it is, and without an
        // ImageViewerViewModel in the overlay's data context nothing is written.
        if ((sender as Control)?.DataContext is PhotographCheck { LaysTheRuler: true }
            && DataContext is ImageViewerViewModel view)
        {
            view.IsRuling = laying;
        }
    }

    /// <summary>
    /// The window's Escape: backs out one step from wherever focus stands
    /// inside the overlay. Controls that handle Escape themselves keep it.
    /// </summary>
    private void OnTopLevelKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys other than Escape pass through, and an Escape already handled by a child control is
        // left to it.
        if (e.Handled || e.Key != Key.Escape)
        {
            return;
        }

        // One press backs out one step, and marking it handled keeps the same Escape from reaching
        // other handlers.
        Dismiss();
        e.Handled = true;
    }

    /// <summary>
    /// Backs out one step: an open correction is cancelled, anything else
    /// closes the viewer.
    /// </summary>
    private void Dismiss()
    {
        if (DataContext is not ImageViewerViewModel view)
        {
            return;
        }

        // With a correction open, closing takes two steps: the first Escape cancels it, the second
        // closes the viewer.
        if (view.IsCorrecting)
        {
            view.CancelCorrection();
            return;
        }

        view.Close();
    }

    /// <summary>
    /// A press on the dark background closes the viewer, when the view
    /// model allows closing on the ground and no correction is open.
    /// </summary>
    private void OnLayerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Every condition must hold; a press already handled, a view model that disallows closing
        // on the ground, or an open correction leaves the press alone.
        if (!e.Handled
            && DataContext is ImageViewerViewModel view
            && view.ClosesOnGround
            && !view.IsCorrecting
            && e.Source is Visual pressed
            && OnTheDarkArea(pressed, e))
        {
            view.Close();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Whether the press landed on the dark background: nothing between the
    /// pressed element and the layer is the pane, the foot or a focusable
    /// control (the picture excepted), and the pointer is over none of the
    /// photograph, the panner, the no-picture text, the map box or the
    /// paging buttons.
    /// </summary>
    private bool OnTheDarkArea(Visual pressed, PointerEventArgs e)
    {
        // Walks up from the pressed element toward the layer; with no layer it climbs to the root
        // of the visual tree.
        for (Visual? visual = pressed;
            visual is not null && !ReferenceEquals(visual, _layer);
            visual = visual.GetVisualParent())
        {
            // A press anywhere inside the pane or the foot belongs to them, however deep the
            // pressed element is.
            if (visual.Name is "PART_Pane" or FootPart)
            {
                return false;
            }

            // A focusable ancestor means an interactive control took the press; the element named
            // PicturePart is exempt here, and whether the pointer lies on its content is decided
            // by the geometry checks below.
            if (visual is InputElement { Focusable: true } && visual.Name != PicturePart)
            {
                return false;
            }
        }

        // A geometric test: the pointer is taken in each part's own coordinates and tested against
        // its size, so a part of 400 by 300 with the pointer at (410, 20) does not count as hit.
        // Parts that are missing or not effectively visible are skipped.
        foreach (var name in new[] { PhotographPart, PannerPart, NoPicturePart, "PART_MapBox", PreviousPart, NextPart })
        {
            if (this.FindControl<Control>(name) is { IsEffectivelyVisible: true } found
                && new Rect(found.Bounds.Size).Contains(e.GetPosition(found)))
            {
                return false;
            }
        }

        // True only when neither the ancestor walk nor any visible part claimed the press.
        return true;
    }

    /// <summary>
    /// A press outside the correction panel cancels the correction instead
    /// of closing the viewer.
    /// </summary>
    private void OnCorrectionDismissPressed(object? sender, PointerPressedEventArgs e)
    {
        // With no correction open the press stays unhandled and travels on.
        if (DataContext is ImageViewerViewModel view && view.IsCorrecting)
        {
            view.CancelCorrection();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Runs on every measure pass, so the compact class follows the available width before the
    /// children are measured.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        ApplyCompact(availableSize.Width);
        return base.MeasureOverride(availableSize);
    }

    /// <summary>Switches the layer to its compact layout below the scaled width.</summary>
    private void ApplyCompact(double width)
    {
        // A zero width is ignored, and an unbounded width (positive infinity) compares false
        // below, leaving the full layout.
        if (_layer is not null && width > 0)
        {
            // Classes.Set adds the class when the condition holds and removes it otherwise; if
            // Scaled returned 720, a width of 600 would set compact and 800 would clear it.
            _layer.Classes.Set("compact", width < OsPreferences.Scaled(CompactBelow));
        }
    }

    /// <summary>
    /// Moves the keyboard with the correction panel: opening remembers the
    /// focused control and focuses the panel once laid out; closing returns
    /// focus to that control, or to the change button (compact) or the
    /// title when it is gone.
    /// </summary>
    private void FollowCorrection(bool correcting)
    {
        if (correcting)
        {
            // Whatever held focus when the panel opened is remembered so it can get focus back on
            // close.
            _correctionOpener = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Control;

            // Laid out, the panel's own controls are in the visual tree.
            Dispatcher.UIThread.Post(FocusCorrection, DispatcherPriority.Loaded);
            return;
        }

        // Focus is moved only when it sat inside the closing panel or nowhere; if the user had
        // moved it elsewhere, it stays there.
        if (_correction?.IsKeyboardFocusWithin == true
            || TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is null)
        {
            // Focus was inside the closing panel or nowhere: return it to a
            // live, visible opener, or fall back.
            Control? opener = _correctionOpener;
            // The opener counts only while it is effectively visible and still attached to a top
            // level.
            Control? validOpener = opener is { IsEffectivelyVisible: true }
                                   && TopLevel.GetTopLevel(opener) is not null
                ? opener
                : null;
            // Falls back to the change button in the compact layout and to the title otherwise;
            // when that lookup yields null, no focus is set.
            Control? next = validOpener ?? (_layer?.Classes.Contains("compact") == true
                ? this.FindControl<Button>(BarChangePart)
                : _title);
            next?.Focus(NavigationMethod.Tab);
        }

        // Always cleared, so a later opening never reuses a stale opener.
        _correctionOpener = null;
    }

    /// <summary>
    /// Marks this view as the overlay standing on its top level while it has
    /// a viewer to show; otherwise puts the stand down.
    /// </summary>
    private void Stand()
    {
        // Before a top level is known there is nowhere to stand.
        if (_topLevel is null)
        {
            return;
        }

        if (DataContext is ImageViewerViewModel)
        {
            // StandingProperty on the top level points to this overlay while it has a view model
            // to show.
            _topLevel.SetValue(StandingProperty, this);
        }
        else
        {
            StandDown();
        }
    }

    /// <summary>Puts the stand down, leaving a newer standing view's stand alone.</summary>
    private void StandDown()
    {
        // The stand is cleared only while it still points to this overlay, so another overlay that
        // stood later keeps its own.
        if (_topLevel is not null && ReferenceEquals(_topLevel.GetValue(StandingProperty), this))
        {
            _topLevel.ClearValue(StandingProperty);
        }
    }

    /// <summary>
    /// Hands the keyboard to the picture when there is a set to page
    /// through, otherwise to the close button.
    /// </summary>
    private void TakeFocus()
    {
        // HasWalk decides the target: the picture for a set to page through, when the picture part
        // exists; otherwise the close button.
        var opened = (DataContext as ImageViewerViewModel)?.HasWalk == true;
        var target = opened && _picture is not null ? _picture : (Control)_close;
        target?.Focus(NavigationMethod.Tab);
    }

    /// <summary>
    /// Follows the open view model's property changes, moving the
    /// subscription when the view model changes.
    /// </summary>
    private void Watch(ImageViewerViewModel? open)
    {
        // The same instance again is a no-op, so the handler is never attached twice.
        if (ReferenceEquals(_open, open))
        {
            return;
        }

        // The old view model is released before the new one is followed, so only the current one
        // can raise OnOpenChanged.
        if (_open is not null)
        {
            _open.PropertyChanged -= OnOpenChanged;
        }

        _open = open;
        if (_open is not null)
        {
            _open.PropertyChanged += OnOpenChanged;
        }

        // Runs on every change of view model, clearing the sharpen state left by the previous one.
        RestateSharpen();
    }

    /// <summary>
    /// The sharpen controls' current state.
    /// </summary>
    internal PhotographSharpenViewModel? Sharpen => _sharpen;

    /// <summary>
    /// Rebuilds the sharpen controls for the open photograph, so a kept
    /// view's control state does not carry over to another photo or set.
    /// </summary>
    private void RestateSharpen()
    {
        var path = _open?.Path;
        var walk = _open?.Walk;
        // Kept only while the sharpen view model exists, the path matches ordinally and the walk
        // is the same instance; with no sharpen built, every call tries again.
        if (_sharpen is not null && string.Equals(_sharpenFor, path, StringComparison.Ordinal) && ReferenceEquals(_sharpenWalk, walk))
        {
            return;
        }

        // The old controls are disposed before the new ones are built; they stay null when the
        // walk does not implement IImageViewerSharpening, the path is null or empty, or SharpenOf
        // returns null.
        _sharpen?.Dispose();
        _sharpen = null;
        // Path and walk are recorded even when no controls result, for the comparison on the next
        // call.
        _sharpenFor = path;
        _sharpenWalk = walk;
        if (_open is { Walk: IImageViewerSharpening controlled } && !string.IsNullOrEmpty(path)
            && controlled.SharpenOf(path) is { } arrived)
        {
            _sharpen = new PhotographSharpenViewModel(controlled, arrived, _open.DrawnFaces, _open.Picture);
        }

        // The panel is bound to the new state and hidden whenever there are no sharpen controls.
        if (this.FindControl<StackPanel>("PART_Sharpen") is { } panel)
        {
            panel.DataContext = _sharpen;
            panel.IsVisible = _sharpen is not null;
        }
    }

    private void OnOpenChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new path means another photo, so the sharpen controls are rebuilt rather than updated.
        if (e.PropertyName == nameof(ImageViewerViewModel.Path))
        {
            RestateSharpen();
        }
        else if (e.PropertyName is nameof(ImageViewerViewModel.Picture)
                 or nameof(ImageViewerViewModel.DrawnFaces) && _sharpen is not null)
        {
            // Remember the new picture and faces as the sharpen's before state.
            _sharpen.TakeBefore(_open?.Picture, _open?.DrawnFaces);
        }

        // A zoom change not caused by a wheel step resets the wheel's count.
        if (!_wheelStepping && e.PropertyName is nameof(ImageViewerViewModel.Magnification)
                or nameof(ImageViewerViewModel.Zoom))
        {
            // _wheelStepping is set while a wheel step changes the zoom, so only outside changes
            // restart the wheel's count.
            _wheelTurned = 0;
        }

        if (e.PropertyName is nameof(ImageViewerViewModel.Zoom)
            or nameof(ImageViewerViewModel.Image))
        {
            // Zoom or image changes redo the resampling, arm the landing and restart the
            // crossfade; the crossfade replaces the one under way.
            ApplyResampling();
            WantLanding();
            Crossfade = RunCrossfadeAsync();
        }
        else if (e.PropertyName == nameof(ImageViewerViewModel.IsCorrecting)
                 && sender is ImageViewerViewModel raising)
        {
            // The raising view model's own value is used, so the focus move matches the state that
            // changed.
            FollowCorrection(raising.IsCorrecting);
        }
        else if (e.PropertyName == nameof(ImageViewerViewModel.Magnification))
        {
            // A magnification change resamples and re-lands but does not crossfade the frame.
            ApplyResampling();
            WantLanding();
        }
    }

    /// <summary>
    /// Draws the photograph without interpolation while it shows its real
    /// pixels, and with high-quality interpolation otherwise.
    /// </summary>
    private void ApplyResampling()
    {
        // Until the photograph element exists there is nothing to set the mode on.
        if (_original is null)
        {
            return;
        }

        // Without an ImageViewerViewModel this counts as not showing real pixels, so high-quality
        // interpolation applies.
        var shown = (DataContext as ImageViewerViewModel)?.ShowsRealPixels == true;
        RenderOptions.SetBitmapInterpolationMode(
            _original, shown ? BitmapInterpolationMode.None : BitmapInterpolationMode.HighQuality);
    }

    /// <summary>
    /// Arms the landing to repeat on the panner's layout passes until the
    /// offset it wishes holds.
    /// </summary>
    private void WantLanding()
    {
        // Resetting the tries gives each new zoom its own eight attempts; the first attempt is
        // made at once, and the panner's layout passes make the rest.
        _landingWanted = true;
        _landingTries = 0;
        ApplyLanding();
    }

    /// <summary>The panner's layout: the pan cursor, and re-landing a waiting frame.</summary>
    private void OnPannerLaidOut(object? sender, EventArgs e)
    {
        // Each layout can change the extent, which changes both whether panning is possible and
        // where the landing lies.
        ApplyPanCursor();
        ApplyLanding();
    }

    /// <summary>Grabs the photograph under a left mouse press when it can be panned.</summary>
    private void OnPannerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only mouse presses pan; touch and pen presses are left to other handlers.
        if (e.Handled || _panner is null || e.Pointer.Type != PointerType.Mouse)
        {
            return;
        }

        var point = e.GetCurrentPoint(_panner);
        // On a photograph with no scroll room the press is neither captured nor handled.
        if (!point.Properties.IsLeftButtonPressed || !CanPan())
        {
            return;
        }

        // The grab point and offset anchor the drag, and the pending landing is dropped so a later
        // layout pass cannot move the photo away from the hand. Capture keeps moves coming when
        // the pointer leaves the panner; the press itself is not marked handled.
        _panning = true;
        _grabbedAt = point.Position;
        _grabbedOffset = _panner.Offset;
        _landingWanted = false;
        e.Pointer.Capture(_panner);
    }

    /// <summary>Drags the photograph with the pointer, kept within the scrollable room.</summary>
    private void OnPannerMoved(object? sender, PointerEventArgs e)
    {
        if (!_panning || _panner is null)
        {
            return;
        }

        var point = e.GetCurrentPoint(_panner);
        // A button released where no release event arrived ends the pan on the next move.
        if (!point.Properties.IsLeftButtonPressed)
        {
            EndPan(e.Pointer);
            return;
        }

        // The offset moves against the pointer: grabbed at (200, 200) with offset (100, 50), a
        // pointer now at (230, 190) has travelled (30, -10), giving (70, 60).
        Vector wanted = _grabbedOffset - (Vector)(point.Position - _grabbedAt);
        // Each axis is clamped to its scroll room, extent minus viewport.
        _panner.Offset = new Vector(
            Within(wanted.X, _panner.Extent.Width - _panner.Viewport.Width),
            Within(wanted.Y, _panner.Extent.Height - _panner.Viewport.Height));
        e.Handled = true;
    }

    /// <summary>Releasing the left button ends the pan.</summary>
    private void OnPannerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Releases of other buttons leave a left-button pan running.
        if (!_panning || e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        EndPan(e.Pointer);
        e.Handled = true;
    }

    /// <summary>
    /// Capture is already gone, so no pointer is released here.
    /// </summary>
    private void OnPannerCaptureLost(object? sender, PointerCaptureLostEventArgs e) => EndPan(null);

    private void EndPan(IPointer? pointer)
    {
        _panning = false;
        pointer?.Capture(null);
        ApplyPanCursor();
    }

    /// <summary>Shows the pan cursor over the photograph while it can be panned.</summary>
    private void ApplyPanCursor()
    {
        // Computed once and applied to both the photograph and the magnified faces, so the cursor
        // matches over either.
        var cursor = CanPan() ? PanCursor : null;
        if (_original is not null)
        {
            _original.Cursor = cursor;
        }

        if (_magnifiedFaces is not null)
        {
            _magnifiedFaces.Cursor = cursor;
        }
    }

    /// <summary>Whether the visible panner has room to scroll either way.</summary>
    private bool CanPan() =>
        _panner is { IsVisible: true }
        && (_panner.Extent.Width - _panner.Viewport.Width > 0.5
            || _panner.Extent.Height - _panner.Viewport.Height > 0.5);

    /// <summary>
    /// A negative room counts as zero: an offset of 700 with room 500 gives 500, and with room -20
    /// it gives 0.
    /// </summary>
    private static double Within(double offset, double room) => Math.Clamp(offset, 0, Math.Max(0, room));

    /// <summary>
    /// Sets the panner to the zoomed view's landing offset, until it holds
    /// or eight tries have passed.
    /// </summary>
    private void ApplyLanding()
    {
        // Landing applies only while wanted and the view is zoomed with an image; otherwise the
        // call returns without touching the offset.
        if (!_landingWanted
            || _panner is null
            || DataContext is not ImageViewerViewModel view
            || !view.IsZoomed
            || view.Image is null)
        {
            return;
        }

        var viewport = _panner.Viewport;
        // Before layout the viewport is empty; the next layout pass calls back here.
        if (viewport.Width <= 0 || viewport.Height <= 0)
        {
            return;
        }

        // The view model computes the landing from the current extent and viewport, so it is
        // recomputed on each try as layout settles.
        var landing = view.Landing(_panner.Extent, viewport);
        // Within half a unit on both axes the landing holds and is disarmed.
        if (Math.Abs(_panner.Offset.X - landing.X) < 0.5 && Math.Abs(_panner.Offset.Y - landing.Y) < 0.5)
        {
            _landingWanted = false;
            return;
        }

        // The increment comes first, so tries one through eight write the offset and the ninth
        // miss gives up.
        if (++_landingTries > 8)
        {
            _landingWanted = false;
            return;
        }

        // If the extent has not grown enough for this offset, the write does not hold and the next
        // layout pass tries again.
        _panner.Offset = landing;
    }

    /// <summary>
    /// Plays the entrance once per opened view model: the arrival from the
    /// originating photo when it can run, otherwise the plain crossfade.
    /// </summary>
    private void BeginCrossfade()
    {
        // Nothing plays before the control is loaded, and a view model already entered does not
        // play again.
        if (!IsLoaded
            || DataContext is not ImageViewerViewModel open
            || ReferenceEquals(_crossfadedFor, open))
        {
            return;
        }

        // Recorded before the arrival is attempted, so a failed arrival falls back to the
        // crossfade just once.
        _crossfadedFor = open;
        if (Arrive(open))
        {
            return;
        }

        // The plain crossfade starts from a hidden frame.
        if (_frame != null)
        {
            // Hiding the frame first lets the crossfade fade it in from nothing.
            _frame.Opacity = 0;
        }

        Crossfade = RunCrossfadeAsync();
    }

    /// <summary>
    /// Composes the arrival: the layer fading in and, unless motion is
    /// reduced, the frame growing from the originating photo. False when the
    /// viewer is not a gallery, the layer is missing, motion is not live or
    /// no motion tokens exist.
    /// </summary>
    private bool Arrive(ImageViewerViewModel open)
    {
        // The arrival needs a gallery viewer, a layer, live motion and motion tokens; otherwise
        // the caller plays the crossfade.
        if (_layer is null
            || !open.IsGallery
            || !ThemeMotion.GetLive(this)
            || ThemeMotion.Tokens() is not { } motion)
        {
            return false;
        }

        // Either the view model or the system preference asking for reduced motion drops the
        // growth and keeps the fade.
        var reduced = open.ReducedMotion || OsPreferences.GetReducedMotion(this);
        var time = GrowthTime(motion, reduced);
        // The fresh token cancels any arrival or departure still running on the frame.
        var moving = RestartMoving();
        ArrivalFade = Fades.OpacityIn(time, EntranceCurve);
        ArrivalGrowth = reduced ? null : Growth(arriving: true, time);
        // The layer is hidden before the fade runs, so it rises from zero rather than from its
        // last opacity.
        _layer.Opacity = 0;
        Task fading = ArrivalFade.RunAsync(_layer, moving);
        // With a growth and a frame, Crossfade completes only when both the fade and the growth
        // have finished.
        Task crossing = ArrivalGrowth is { } growing && _frame is not null
            ? Task.WhenAll(fading, growing.RunAsync(_frame, moving))
            : fading;
        Crossfade = crossing;
        // The view model now holds Depart, so closing it can play the exit.
        open.Departure = Depart;
        return true;
    }

    /// <summary>
    /// The view model's departure: the layer fading out and, when the photo
    /// goes back to its place and motion is not reduced, the frame shrinking
    /// toward its origin. Completes with the animation, and at once when
    /// there is nothing to animate.
    /// </summary>
    private Task Depart()
    {
        // Completes at once, with nothing animated, when the layer, the view model or the motion
        // tokens are missing.
        if (_layer is null
            || DataContext is not ImageViewerViewModel open
            || ThemeMotion.Tokens() is not { } motion)
        {
            return Task.CompletedTask;
        }

        var reduced = open.ReducedMotion || OsPreferences.GetReducedMotion(this);
        var time = GrowthTime(motion, reduced);
        var moving = RestartMoving();
        // Fading from the layer's current opacity lets a departure that interrupts an arrival
        // continue from where it stands.
        DepartureFade = Fades.Opacity(_layer.Opacity, 0, time, ExitCurve);
        // The frame shrinks back only when motion is not reduced and the photo returns to its
        // place; otherwise only the fade plays.
        DepartureGrowth = reduced || !open.GoesBackToItsPlace ? null : Growth(arriving: false, time);
        Task fading = DepartureFade.RunAsync(_layer, moving);
        Task shrinking = DepartureGrowth is { } receding && _frame is not null
            ? Task.WhenAll(fading, receding.RunAsync(_frame, moving))
            : fading;
        // Departing keeps the task that completes when the fade and any shrink have finished.
        Departing = shrinking;
        return Departing;
    }

    /// <summary>A fresh token for the frame's motion, cancelling the one under way.</summary>
    private CancellationToken RestartMoving()
    {
        // The new source is in place before the previous one is cancelled and disposed.
        CancellationTokenSource? previous = _moving;
        _moving = new CancellationTokenSource();
        previous?.Cancel();
        previous?.Dispose();
        return _moving.Token;
    }

    /// <summary>
    /// The frame's growth between the originating photo and the photograph's
    /// resting rect: arriving runs from the origin's scale and offset to
    /// rest, leaving the reverse. Null when the origin is missing or hidden,
    /// the photograph has no size, a transform is unavailable or the origin's
    /// rect is empty.
    /// </summary>
    private Animation? Growth(bool arriving, TimeSpan time)
    {
        // The element held in _returnFocusTo serves as the origin; it and the photograph part must
        // be present and sized, and both transforms must exist.
        if (_frame?.GetVisualParent() is not Visual stage
            || _returnFocusTo is not { IsEffectivelyVisible: true } origin
            || this.FindControl<Control>(PhotographPart) is not { } rest
            || rest.Bounds is not { Width: > 0, Height: > 0 }
            || origin.TransformToVisual(stage) is not { } landing
            || rest.TransformToVisual(_frame) is not { } resting)
        {
            return null;
        }

        // The origin's rect in frame coordinates, and the rest's.
        var from = new Rect(origin.Bounds.Size).TransformToAABB(landing);
        // Bounds are relative to the parent, so subtracting the frame's position moves the
        // origin's rect from stage into frame coordinates.
        var framed = from.Translate(-_frame.Bounds.Position);
        var to = new Rect(rest.Bounds.Size).TransformToAABB(resting);
        if (framed.Width <= 0 || framed.Height <= 0)
        {
            return null;
        }

        // A uniform scale, taken from the tighter axis: an origin of 200 by 150 against a rest of
        // 800 by 500 gives min(0.25, 0.3) = 0.25.
        var scale = Math.Min(framed.Width / to.Width, framed.Height / to.Height);
        // Centre to centre: an origin centred at (150, 120) against a rest centred at (400, 300)
        // gives (-250, -180).
        var travel = framed.Center - to.Center;
        // Scaling about the rest's centre keeps that centre fixed, so the translation alone
        // carries it to the origin.
        _frame.RenderTransformOrigin = new RelativePoint(to.Center, RelativeUnit.Absolute);
        // A fresh group with an identity scale and an identity translation gives the key frames'
        // setters their targets.
        _frame.RenderTransform = new TransformGroup
        {
            Children = { new ScaleTransform(), new TranslateTransform() }
        };
        // Forward fill keeps the last key frame: arrival ends at full size in place, departure
        // ends at the origin's scale and position.
        return new Animation
        {
            Duration = time,
            Easing = arriving ? EntranceCurve : ExitCurve,
            FillMode = FillMode.Forward,
            Children = { arriving ? Place(0, scale, travel) : Place(0, 1, default),
                arriving ? Place(1, 1, default) : Place(1, scale, travel) }
        };
    }

    /// <summary>
    /// One key frame of the growth: the scale and the translation.
    /// </summary>
    private KeyFrame Place(double cue, double scale, Vector translate) => new()
    {
        Cue = new Cue(cue),
        Setters =
        {
            new Setter(ScaleTransform.ScaleXProperty, scale),
            new Setter(ScaleTransform.ScaleYProperty, scale),
            new Setter(TranslateTransform.XProperty, translate.X),
            new Setter(TranslateTransform.YProperty, translate.Y)
        }
    };

    private Task RunCrossfadeAsync()
    {
        if (_frame is null)
        {
            return Task.CompletedTask;
        }

        var open = DataContext as ImageViewerViewModel;
        // The reduced crossfade time applies only when the view model asks for reduced motion.
        var time = open?.ReducedMotion == true ? DefaultReducedCrossfade : DefaultCrossfade;
        var fade = Fades.OpacityIn(time, EntranceCurve);
        CrossfadeFade = fade;
        // Each crossfade replaces the one under way: the new source is made before the previous
        // one is cancelled and disposed.
        CancellationTokenSource? previous = _fading;
        _fading = new CancellationTokenSource();
        previous?.Cancel();
        previous?.Dispose();
        return fade.RunAsync(_frame, _fading.Token);
    }
}
