/*
 * Wires the new-likeness screen model to this view's gallery keys, tile context sheet, ways-in
 * panel, consent card, training destination cards and sticky summary. A keyboard gesture stores
 * the tile's corner in _menuAt only while the model opens the context. PlaceTheMenu clamps the
 * sheet inside the view. While the sheet is open, a tunnelling press handler on _keyed dismisses
 * it. Model property changes drive PlaceTheWaysIn and FoldTheConsentCard, helped by the remembered
 * _waysInFocus. Destination cards keep their IsReady hooks in _whereTrainingRunsCards until
 * released, and TrainStep scroll events move the summary.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DradeDor.Motion;
using DradeDor.Sections.NewLikeness;
using DradeDor.Themes;

namespace DradeDor.Sections.NewLikeness.Views;

public partial class NewLikenessView : UserControl, IDisposable
{
    /// <summary>
    /// Tab only scrolls the neighbouring tile into view and leaves the event unhandled, so normal
    /// focus movement still runs; the context gesture opens the sheet and is marked handled.
    /// </summary>
    private void OnTileKeyDown(object? sender, KeyEventArgs e)
    {
        // Nothing happens if another handler already took the key, there is no screen model, or
        // the sender is not a tile cell.
        if (e.Handled || DataContext is not NewLikenessViewModel screen ||
            sender is not Control cell || cell.DataContext is not NewLikenessTileViewModel tile)
        {
            return;
        }
        if (e.Key == Key.Tab)
        {
            int index = screen.Tiles.IndexOf(tile);
            // Shift+Tab steps back. On the first tile, index 0 gives -1, which fails the range
            // check, so nothing scrolls. A tile missing from Tiles has index -1, so plain Tab
            // scrolls to tile 0.
            int next = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? index - 1 : index + 1;
            if (next >= 0 && next < screen.Tiles.Count)
            {
                // Brings the neighbour into view ahead of focus moving to it; e.Handled stays
                // false so Tab still moves focus.
                _galleryItems?.ScrollIntoView(next);
            }
            return;
        }
        if (!IsTheContextGesture(e))
        {
            return;
        }
        e.Handled = true;
        // _menuAt holds the tile's corner only while OpenTileContext runs and is cleared right
        // after, so a later pointer-opened sheet does not inherit this anchor.
        _menuAt = AtThePhotograph(sender as Control);
        screen.OpenTileContext(tile);
        _menuAt = null;
    }

    // The keyboard twin of a click asks for the photograph's own corner.
    private Point? AtThePhotograph(Control? cell) =>
        cell == null ? (Point?)null : cell.TranslatePoint(new Point(8, 8), this);

    // The sheet follows its photograph as the Library scrolls, like a context menu that keeps its
    // target.
    private void PlaceTheMenuAtItsPhotograph()
    {
        // Nothing is placed unless the sheet is open and the model names a target tile.
        if (!_tileContextOpen || _tileContextScreen?.TileContextTarget is not { } tile)
        {
            return;
        }
        // If the tile has no realized container or it is not effectively visible, the sheet stays
        // where it last was.
        if (_galleryItems?.ContainerFromItem(tile) is not { } cell || !cell.IsEffectivelyVisible)
        {
            return;
        }
        PlaceTheMenu(AtThePhotograph(cell));
    }

    /// <summary>
    /// With no anchor, or before the view has a size, the sheet is centred; otherwise it sits at
    /// the anchor, kept at least 8 units inside every edge.
    /// </summary>
    private void PlaceTheMenu(Point? asked)
    {
        if (this.FindControl<Border>("TileContextSurface") is not { } surface)
        {
            return;
        }
        if (!asked.HasValue || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            surface.HorizontalAlignment = HorizontalAlignment.Center;
            surface.VerticalAlignment = VerticalAlignment.Center;
            surface.Margin = default;
            return;
        }
        // Measuring with infinite room gives the sheet's natural size before layout has placed it.
        surface.Measure(Size.Infinity);
        Size size = surface.DesiredSize;
        // X is clamped to the range from 8 to width minus sheet minus 8. With a view 400 wide, a
        // sheet 200 wide and an anchor at 350, min(350, 192) gives 192. If the sheet is wider than
        // the view, Max pins it at 8.
        double x = Math.Max(8, Math.Min(asked.Value.X, Bounds.Width - size.Width - 8));
        // The sheet opens below the anchor if it fits, or flips above it. With a view 600 tall, a
        // sheet 150 tall and an anchor at 500: 650 > 592, so y becomes 350.
        double y = asked.Value.Y + size.Height <= Bounds.Height - 8
            ? asked.Value.Y
            : asked.Value.Y - size.Height;
        // The flipped value is clamped the same way as x, so a sheet taller than the space on
        // either side still stays on screen.
        y = Math.Max(8, Math.Min(y, Bounds.Height - size.Height - 8));
        // Left and Top alignment make the margin act as an absolute offset from the view's corner.
        surface.HorizontalAlignment = HorizontalAlignment.Left;
        surface.VerticalAlignment = VerticalAlignment.Top;
        surface.Margin = new Thickness(x, y, 0, 0);
    }

    // The Menu key opens the sheet; Shift+F10 does too, for keyboards that have no Menu key.
    private static bool IsTheContextGesture(KeyEventArgs e) =>
        e.Key == Key.Apps ||
        (e.Key == Key.F10 && e.KeyModifiers == KeyModifiers.Shift);

    // The hover carries to the keyboard: a tile reached by Tab or the arrow keys shows the same
    // tooltips a pointer would, until focus genuinely leaves it.
    private void OnTileGotFocus(object? sender, FocusChangedEventArgs e)
    {
        // Only Tab or arrow-key focus opens the tooltip; focus from a pointer or from code leaves
        // it alone.
        if (sender is Control cell && e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional)
        {
            ToolTip.SetIsOpen(cell, true);
        }
    }

    /// <summary>
    /// This handler hears focus events from inside the list, so the card is taken from e.Source
    /// rather than the sender.
    /// </summary>
    private void OnQualityCardGotFocus(object? sender, FocusChangedEventArgs e)
    {
        if (e.Source is ListBoxItem card)
        {
            // Dock the tip below the card.
            ToolTip.SetPlacement(card, PlacementMode.Bottom);
            OnTileGotFocus(card, e);
        }
    }

    private void OnQualityCardLostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (e.Source is ListBoxItem card)
        {
            OnTileLostFocus(card, e);
        }
    }

    private void OnTileLostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (sender is not Control cell)
        {
            return;
        }
        // The check is posted so it runs after focus has settled; moving between children of the
        // same cell keeps IsKeyboardFocusWithin true, and the tooltip stays open.
        Dispatcher.UIThread.Post(() =>
        {
            if (!cell.IsKeyboardFocusWithin)
            {
                ToolTip.SetIsOpen(cell, false);
            }
        });
    }

    // A press on the dimmed cover closes the sheet.
    private void OnTileContextScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is NewLikenessViewModel screen)
        {
            screen.CloseTileContextCommand.Execute(null);
            e.Handled = true;
        }
    }

    // While the menu stands, a press outside it closes the menu before it reaches anything else.
    private void HearPressesWhileTheMenuStands(bool standing)
    {
        // Before _keyed is known there is nothing to hook.
        if (_keyed == null)
        {
            return;
        }
        // Removing first means repeated calls with true never stack two handlers.
        _keyed.RemoveHandler(PointerPressedEvent, OnPressWhileTheMenuStands);
        if (standing)
        {
            // Tunnel routing lets this handler see the press before the control under the pointer
            // does.
            _keyed.AddHandler(PointerPressedEvent, OnPressWhileTheMenuStands, RoutingStrategies.Tunnel);
        }
    }

    private void OnPressWhileTheMenuStands(object? sender, PointerPressedEventArgs e)
    {
        if (!_tileContextOpen)
        {
            return;
        }
        if (e.Source is Visual from)
        {
            // Presses on the sheet or anything inside it pass through untouched.
            if (this.FindControl<Border>("TileContextSurface") is { } surface &&
                (surface == from || surface.IsVisualAncestorOf(from)))
            {
                return;
            }
        }
        // Marking the press handled stops the press that closes the menu from also acting on what
        // lay beneath it.
        e.Handled = true;
        DismissTheTileContext();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private Panel? WaysInPanel => this.FindControl<Panel>("WaysIn");

    private Decorator? WaysInHeader => this.FindControl<Decorator>("WaysInHeaderSlot");

    private Control? ConsentCard => this.FindControl<Control>("ConsentTicks");

    /// <summary>
    /// Switches the PropertyChanged subscription only when the model instance changes, then syncs
    /// the ways-in and the consent card without animation.
    /// </summary>
    private void WatchTheChooseStep(NewLikenessViewModel? screen)
    {
        if (!ReferenceEquals(_chooseScreen, screen))
        {
            if (_chooseScreen != null)
            {
                _chooseScreen.PropertyChanged -= OnChooseStepChanged;
            }
            _chooseScreen = screen;
            // Clearing the applied state keeps the new model from being compared with the old
            // model's fold state.
            _consentUnfoldedApplied = null;
            if (screen != null)
            {
                screen.PropertyChanged += OnChooseStepChanged;
            }
        }
        if (!_watchesFocus)
        {
            _watchesFocus = true;
            // The final true also delivers focus events that other handlers already marked
            // handled.
            AddHandler(GotFocusEvent, OnSomethingTookFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        }
        PlaceTheWaysIn(DataContext as NewLikenessViewModel);
        FoldTheConsentCard(DataContext as NewLikenessViewModel, animate: false);
    }

    // Remembers the last control inside the ways-in that took focus.
    private void OnSomethingTookFocus(object? sender, FocusChangedEventArgs e)
    {
        // Any focus outside the ways-in clears the memory, so it only ever holds the latest
        // control inside it.
        _waysInFocus = e.Source is Control control && WaysInPanel is { } ways &&
                       IsInTheWaysIn(control, ways)
            ? control
            : null;
    }

    private void OnFocusAnywhere(object? sender, FocusChangedEventArgs e)
    {
        // Focus that lands outside this view forgets the ways-in.
        if (e.Source is Visual source && !ReferenceEquals(source, this) &&
            !source.GetVisualAncestors().Contains(this))
        {
            _waysInFocus = null;
        }
    }

    private static bool IsInTheWaysIn(Control control, Panel ways) =>
        ReferenceEquals(control, ways) || control.GetVisualAncestors().Contains(ways);

    /// <summary>
    /// Only the invitation flag and the consent flag affect this view; other properties are
    /// ignored.
    /// </summary>
    private void OnChooseStepChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not NewLikenessViewModel screen)
        {
            return;
        }
        if (e.PropertyName == nameof(NewLikenessViewModel.ShowsChooseInvitation))
        {
            PlaceTheWaysIn(screen);
        }
        else if (e.PropertyName == nameof(NewLikenessViewModel.ConsentUnfolded))
        {
            FoldTheConsentCard(screen, animate: true);
        }
    }

    // The invitation moves between Library top bar and the empty page as Library starts to hold,
    // keeping focus on the control the user was on — moving a live binding is a Detach, so a
    // ways-in that still had focus silently dropped it.
    private void PlaceTheWaysIn(NewLikenessViewModel? screen)
    {
        // All three hosts must exist; the empty-page slot is looked up inside _emptyState.
        if (WaysInPanel is not { } ways || WaysInHeader is not { } header || _emptyState?.FindControl<Decorator>("WaysInSlot") is not { } cell)
        {
            return;
        }
        // While the invitation shows, the panel lives on the empty page; otherwise it lives in the
        // header slot.
        var home = screen?.ShowsChooseInvitation == true ? cell : header;
        // Already in place, so no detach happens and focus is untouched.
        if (ReferenceEquals(home.Child, ways))
        {
            return;
        }
        // Focus is read before the move, because the move can drop it.
        IInputElement? recorded = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        // A focused control counts only if it is inside the ways-in. The remembered control is
        // used only when nothing has focus at all, meaning focus was already lost.
        Control? focused = recorded is Control recordedControl
            ? (IsInTheWaysIn(recordedControl, ways) ? recordedControl : null)
            : recorded is null && _waysInFocus is { } remembered && IsInTheWaysIn(remembered, ways)
                ? remembered
                : null;
        var other = ReferenceEquals(home, cell) ? header : cell;
        if (ReferenceEquals(other.Child, ways))
        {
            // A control can sit in only one parent, so it leaves the old slot before entering the
            // new one.
            other.Child = null;
        }
        home.Child = ways;
        if (focused is not null)
        {
            // Focus is restored at Loaded priority, after the panel has reattached and been laid
            // out.
            Dispatcher.UIThread.Post(() => focused.Focus(NavigationMethod.Tab), DispatcherPriority.Loaded);
        }
    }

    // The consent card folds to zero height and then hides, so keyboard focus walks past it; its
    // unfolded state rides the model.
    private void FoldTheConsentCard(NewLikenessViewModel? screen, bool animate)
    {
        if (ConsentCard is not { } card)
        {
            return;
        }
        // Without a model the card counts as unfolded.
        bool unfolded = screen?.ConsentUnfolded ?? true;
        // Animated calls skip a state that is already applied; non-animated calls always reapply.
        if (animate && _consentUnfoldedApplied == unfolded)
        {
            return;
        }
        _consentUnfoldedApplied = unfolded;
        // Any running fold is cancelled and its animated values cleared before the new state is
        // applied.
        StopTheConsentFold(card);
        if (unfolded)
        {
            card.IsVisible = true;
            return;
        }
        // The fold runs only for a visible card with real height, with live motion, no
        // reduced-motion preference and a running application; otherwise the card hides at once.
        if (animate && card.IsVisible && card.Bounds.Height >= 1 &&
            ThemeMotion.GetLive(this) && !GetValue(OsPreferences.ReducedMotionProperty) &&
            Application.Current is { } app)
        {
            // Fold, then take the card out of the layout.
            var motion = AppMotionTokens.ReadFrom(app);
            // MaxHeight runs from the current height to 0 and opacity from 1 to 0 over RowOpenMs;
            // FillMode.Forward holds the end values until the card is hidden.
            var fold = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(motion.RowOpenMs),
                Easing = SplineEasingFactory.FromToken(motion.CurveToken),
                FillMode = FillMode.Forward,
                Children =
                {
                    new KeyFrame
                    {
                        Cue = new Cue(0),
                        Setters =
                        {
                            new Setter(Layoutable.MaxHeightProperty, card.Bounds.Height),
                            new Setter(Visual.OpacityProperty, 1.0),
                        },
                    },
                    new KeyFrame
                    {
                        Cue = new Cue(1),
                        Setters =
                        {
                            new Setter(Layoutable.MaxHeightProperty, 0.0),
                            new Setter(Visual.OpacityProperty, 0.0),
                        },
                    },
                },
            };
            // The source is kept so that a newer call can cancel this fold through
            // StopTheConsentFold.
            _consentFolding = new CancellationTokenSource();
            // Not async void: the page can close beneath a running fold.
            _ = RunTheConsentFoldAsync(card, fold, _consentFolding.Token);
        }
        else
        {
            card.IsVisible = false;
        }
    }

    // A newer fold cancels this one first (StopTheConsentFold); only a fold that runs to its end
    // takes the card out of the layout.
    private static async Task RunTheConsentFoldAsync(Control card, Animation fold, CancellationToken stopped)
    {
        // The finally block also runs when the fold is cancelled, but only an uncancelled run
        // hides the card.
        try
        {
            await fold.RunAsync(card, stopped).ConfigureAwait(true);
        }
        finally
        {
            if (!stopped.IsCancellationRequested)
            {
                card.IsVisible = false;
            }
        }
    }

    private void StopTheConsentFold(Control card)
    {
        if (_consentFolding is not { } fold)
        {
            return;
        }
        // The field is cleared before cancelling, so only the newest fold's source is ever stored.
        _consentFolding = null;
        fold.Cancel();
        fold.Dispose();
        // A fold that died mid-run must not strand the card at a half-folded height.
        card.ClearValue(Layoutable.MaxHeightProperty);
        card.ClearValue(Visual.OpacityProperty);
    }

    // A pick of a side that is not ready yet falls back to the screen's own choice.
    private void OnWhereTrainingRunsPicked(object? sender, SelectionChangedEventArgs e)
    {
        // Picking a side that is not ready puts the selection back to the model's side. That
        // reassignment raises this event again and stops here if the model's side is ready.
        if (sender is ListBox list && DataContext is NewLikenessViewModel screen &&
            list.SelectedItem is WhereTrainingRunsSide side && !side.IsReady)
        {
            list.SelectedItem = screen.SelectedWhereTrainingRunsSide;
        }
    }

    // Each card carries the "unavailable" class while its side is not ready, kept up as the side
    // changes.
    private void OnWhereTrainingRunsCardPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        if (e.Container is ListBoxItem card)
        {
            FollowTheWhereTrainingRunsCard(card, sender as ItemsControl);
        }
    }

    private void FollowTheWhereTrainingRunsCard(ListBoxItem card, ItemsControl? list)
    {
        // Dropping any earlier hook first means a recycled or re-prepared container never carries
        // two handlers.
        ForgetTheWhereTrainingRunsCard(card);
        // The container stands up inside the panel's own pass, where its DataContext inheritance
        // may still stand down, and ItemFromContainer names the run-side model regardless.
        object? item = card.DataContext ?? list?.ItemFromContainer(card);
        if (item is not WhereTrainingRunsSide side)
        {
            // Items that are not destination sides never carry the class.
            card.Classes.Set("unavailable", false);
            return;
        }
        card.Classes.Set("unavailable", !side.IsReady);
        // The card keeps its own hook to the side it waits for.
        PropertyChangedEventHandler handler = (_, changed) =>
        {
            if (changed.PropertyName == nameof(WhereTrainingRunsSide.IsReady))
            {
                card.Classes.Set("unavailable", !side.IsReady);
            }
        };
        side.PropertyChanged += handler;
        // One entry per card; the indexer replaces rather than adds.
        _whereTrainingRunsCards[card] = (side, handler);
    }

    private void OnWhereTrainingRunsCardClearing(object? sender, ContainerClearingEventArgs e)
    {
        if (e.Container is ListBoxItem card)
        {
            ForgetTheWhereTrainingRunsCard(card);
            // The class is cleared so a recycled container starts clean.
            card.Classes.Set("unavailable", false);
        }
    }

    private void ForgetTheWhereTrainingRunsCard(ListBoxItem card)
    {
        if (_whereTrainingRunsCards.Remove(card, out (WhereTrainingRunsSide Side, PropertyChangedEventHandler Handler) watch))
        {
            watch.Side.PropertyChanged -= watch.Handler;
        }
    }

    /// <summary>
    /// Rehooks every realized card, for example after all hooks were released.
    /// </summary>
    private void FollowTheWhereTrainingRunsCardsAgain()
    {
        if (this.FindControl<ListBox>("WhereTrainingRunsChips") is not { } list)
        {
            return;
        }
        foreach (ListBoxItem card in list.GetRealizedContainers().OfType<ListBoxItem>())
        {
            FollowTheWhereTrainingRunsCard(card, list);
        }
    }

    /// <summary>
    /// Unhooks every side and empties the map; the cards keep whatever class they last had.
    /// </summary>
    private void LetGoOfTheWhereTrainingRunsCards()
    {
        foreach ((WhereTrainingRunsSide side, PropertyChangedEventHandler handler) in _whereTrainingRunsCards.Values)
        {
            side.PropertyChanged -= handler;
        }
        _whereTrainingRunsCards.Clear();
    }

    // Follows the TrainStep scroller while the page is attached.
    private void WatchTheTrainStep(bool attached)
    {
        // The old scroller is always unhooked first, so calling with true twice does not subscribe
        // twice.
        if (_trainScroller != null)
        {
            _trainScroller.ScrollChanged -= OnTrainStepScrolled;
            _trainScroller = null;
        }
        if (attached && this.FindControl<ScrollViewer>("TrainStep") is { } scroller)
        {
            _trainScroller = scroller;
            scroller.ScrollChanged += OnTrainStepScrolled;
        }
    }

    // The summary walks down with the scroll on a RenderTransform.
    private void OnTrainStepScrolled(object? sender, ScrollChangedEventArgs e)
    {
        KeepTheSummaryInView();
    }

    private void KeepTheSummaryInView()
    {
        if (_trainScroller is not { } steps || this.FindControl<Border>("TrainSummary") is not { } summary ||
            this.FindControl<Control>("TrainForm") is not { } form)
        {
            return;
        }
        double offset = 0;
        // The summary only travels when it sits in column 1 beside the form; any other layout
        // resets it to 0.
        if (Grid.GetColumn(summary) == 1)
        {
            // The summary's free range of travel: the form's column length less its own height.
            double travel = Math.Max(0, form.Bounds.Height - summary.Bounds.Height);
            // With a form 1200 tall and a summary 400 tall, the travel is 800. A scroll of 950
            // moves the summary 800, so its bottom meets the form's bottom.
            offset = Math.Clamp(steps.Offset.Y, 0, travel);
        }
        if (summary.RenderTransform is TranslateTransform moved)
        {
            // The tolerance skips tiny writes that would only trigger another render.
            if (Math.Abs(moved.Y - offset) > 0.01)
            {
                moved.Y = offset;
            }
        }
        else if (offset > 0)
        {
            // A transform is created only when there is something to move, so an unscrolled
            // summary never gets one.
            summary.RenderTransform = new TranslateTransform(0, offset);
        }
    }
}
