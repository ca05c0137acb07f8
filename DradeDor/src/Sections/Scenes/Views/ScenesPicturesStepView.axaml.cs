/*
 * Code-behind for the step that shows scene pictures. It follows the current ScenesViewModel
 * through DataContext and listens to its property and VisibleImages changes. From those it marks
 * the thumbnail of the picture in hand, fades a newly chosen picture in, and keeps the gallery
 * filter box on the model's choice. Layout and scroll passes measure how many thumbnails fit, and
 * a dispatcher timer refreshes the effort ledger only while the view is attached. Copy, export and
 * folder-picking go through replaceable delegates, each wrapped by the model's
 * RunPictureActionAsync.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Animation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DradeDor.Controls;
using DradeDor.Motion;
using DradeDor.Themes;

namespace DradeDor.Sections.Scenes.Views
{
    public partial class ScenesPicturesStepView : UserControl
    {
        /// <summary>
        /// Height in layout units; each size change of the picture frame compares its new height
        /// against this.
        /// </summary>
        private const double TallWell = 320;
        private const string StripName = "PictureStrip";
        private const string StripScrollName = "PictureStripScroll";
        private const string MakingFrameName = "MakingFrame";
        private const string WellName = "PictureFrame";
        private const string PictureImageName = "PictureInFrameImage";
        private const string ShowListName = "GalleryFilterBox";
        /// <summary>
        /// Model whose events this view subscribes to; kept so the handlers can be removed when the
        /// DataContext changes.
        /// </summary>
        private ScenesViewModel _watched;
        /// <summary>
        /// Token source of the fade started last; null once StopFading has run or when no fade was
        /// started.
        /// </summary>
        private CancellationTokenSource _fading;
        /// <summary>
        /// Non-null only between attach and detach; its presence also stops a second timer being
        /// made.
        /// </summary>
        private DispatcherTimer _ledgerTicker;

        // What is on screen. It is remembered so the fade is told apart from a
        // notification that changed nothing about the picture.
        private string _shownPath;

        public ScenesPicturesStepView()
        {
            InitializeComponent();
            // A DataContext that is not a ScenesViewModel is watched as null, which unsubscribes
            // from the old model and clears every thumbnail mark.
            DataContextChanged += (_, _) => Watch(DataContext as ScenesViewModel);

            var scroll = this.FindControl<ScrollViewer>(StripScrollName);
            if (scroll is not null)
            {
                // Scrolling moves thumbnails relative to the viewport, so the count that fits is
                // taken again.
                scroll.ScrollChanged += (_, _) => MeasureTheStrip();
            }

            // A picture frame lower than TallWell marks the making frame narrow.
            var well = this.FindControl<Border>(WellName);
            if (well is not null)
            {
                well.SizeChanged += (_, e) =>
                {
                    // Classes.Set adds or removes the class: a new height of 300 sets "narrow",
                    // 400 clears it. A missing making frame is skipped.
                    this.FindControl<Border>(MakingFrameName)?.Classes.Set(
                        "narrow", e.NewSize.Height < TallWell);
                };
            }

            // The picture is held to at most 1600 pixels a side.
            var shape = this.FindControl<AspectBox>("PictureShape");
            if (shape is not null)
            {
                shape.MaxSide = 1600;
            }

            // Opening the export menu asks for the export of the picture in hand.
            if (this.FindControl<Button>("ExportPicture")?.Flyout is MenuFlyout menu)
            {
                // Without a picture in hand the menu still opens, but no export is asked for.
                menu.Opening += (_, _) =>
                {
                    if (DataContext is ScenesViewModel vm
                        && vm.PictureInHand is { } picture)
                    {
                        vm.AskExportSceneCommand.Execute(picture);
                    }
                };
                menu.Closed += (_, _) =>
                {
                    // Closing without a choice drops the pending export, so
                    // nothing unchosen is saved later.
                    if (DataContext is ScenesViewModel vm
                        && vm.PendingExportPath is not null
                        && !vm.IsExporting)
                    {
                        vm.CancelExportSceneCommand.Execute(null);
                    }
                };
            }

            // Thumbnail positions are known only after arrangement, so every layout pass
            // re-measures the strip.
            LayoutUpdated += (_, _) => MeasureTheStrip();

            AttachedToVisualTree += (_, _) =>
            {
                // StartTickingTheLedger ignores a repeat attach, so attaching again never doubles
                // the ticks.
                StartTickingTheLedger();
                // Markers can change again after first arrangement.
                Dispatcher.UIThread.Post(MarkThePictureInHand, DispatcherPriority.Loaded);
            };
            DetachedFromVisualTree += (_, _) =>
            {
                StopTickingTheLedger();
                // Besides cancelling, StopFading sets the image back to full opacity.
                StopFading();
            };
        }

        /// <summary>How often the effort figures are refreshed.</summary>
        internal static TimeSpan LedgerTickPeriod => EffortLedger.TickPeriod;

        /// <summary>Whether the clock that keeps the effort figures current is running.</summary>
        internal bool IsTickingTheLedger => _ledgerTicker?.IsEnabled ?? false;

        /// <summary>Refreshes the effort figures now. The clock does this every tick.</summary>
        internal void TickTheLedger()
        {
            // Does nothing while no model is watched.
            _watched?.RenderLedger.Tick();
        }

        private void StartTickingTheLedger()
        {
            // A timer already exists, so returning here avoids a second Tick subscription.
            if (_ledgerTicker is not null)
            {
                return;
            }
            _ledgerTicker = new DispatcherTimer { Interval = LedgerTickPeriod };
            _ledgerTicker.Tick += OnLedgerTick;
            _ledgerTicker.Start();
        }

        private void StopTickingTheLedger()
        {
            // The field is copied, then cleared after stopping and unhooking, so a second call
            // returns at the null check.
            var clock = _ledgerTicker;
            if (clock is null)
            {
                return;
            }
            clock.Stop();
            clock.Tick -= OnLedgerTick;
            _ledgerTicker = null;
        }

        private void OnLedgerTick(object sender, EventArgs e) => TickTheLedger();

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            ScenesStepWidth.Apply(this, e.NewSize.Width, null);
        }

        private void Watch(ScenesViewModel vm)
        {
            // Setting the same model again, null included, does nothing, so handlers are never
            // added twice.
            if (_watched == vm)
            {
                return;
            }
            if (_watched is not null)
            {
                _watched.PropertyChanged -= ViewModelPropertyChanged;
                _watched.VisibleImages.CollectionChanged -= VisibleImagesChanged;
            }
            _watched = vm;
            // The current picture counts as already shown, so taking a new model does not fade;
            // only later changes do.
            _shownPath = vm?.PictureInHand?.Path;
            if (_watched is not null)
            {
                _watched.PropertyChanged += ViewModelPropertyChanged;
                _watched.VisibleImages.CollectionChanged += VisibleImagesChanged;
            }

            // For a null model the path is null, so every thumbnail loses its mark.
            MarkThePictureInHand();
        }

        private void ViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ScenesViewModel.PictureInHand):
                    MarkThePictureInHand();
                    // Paths compare case-insensitively, so "A.png" to "a.png" starts no fade. A
                    // null path is still recorded, so choosing the same picture again afterwards
                    // fades it in.
                    var path = _watched?.PictureInHand?.Path;
                    if (!string.Equals(path, _shownPath, StringComparison.OrdinalIgnoreCase))
                    {
                        _shownPath = path;
                        if (path is not null)
                        {
                            FadeThePictureIn();
                        }
                    }
                    break;
                case nameof(ScenesViewModel.ShowsPicture):
                    MarkThePictureInHand();
                    break;
                case nameof(ScenesViewModel.ShowChoices):
                case nameof(ScenesViewModel.ShowChoice):
                    // A remade list of choices can move the selection, so put
                    // the shown choice back once the layout has caught up.
                    Dispatcher.UIThread.Post(KeepTheShowListOnTheLikenessShown, DispatcherPriority.Loaded);
                    break;
            }
        }

        private void KeepTheShowListOnTheLikenessShown()
        {
            if (_watched is not { } vm)
            {
                return;
            }
            var box = this.FindControl<ComboBox>(ShowListName);
            // The cast compares by reference. SetCurrentValue changes the selection while leaving
            // any binding on SelectedItem in place.
            if (box is not null && box.SelectedItem != (object)vm.ShowChoice)
            {
                box.SetCurrentValue(SelectingItemsControl.SelectedItemProperty, vm.ShowChoice);
            }
        }

        private void VisibleImagesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Posted at Loaded priority so the strip's containers have been remade before they are
            // marked.
            Dispatcher.UIThread.Post(MarkThePictureInHand, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Marks the strip thumb that shows the picture in hand with the
        /// "selected" class. Run on selection, on each remade listing, and
        /// again after arrangement.
        /// </summary>
        private void MarkThePictureInHand()
        {
            // While ShowsPicture is false the path is null, and every thumbnail is unmarked.
            var path = _watched is { ShowsPicture: true } ? _watched.PictureInHand?.Path : null;
            var strip = this.FindControl<ItemsControl>(StripName);
            if (strip is null)
            {
                return;
            }
            // Only buttons in the realized visual tree that carry the "thumb" class are touched.
            foreach (var thumb in strip.GetVisualDescendants().OfType<Button>()
                         .Where(b => b.Classes.Contains("thumb")))
            {
                // A thumbnail whose DataContext is not a SceneImage is never marked.
                var selected = path is not null
                               && thumb.DataContext is SceneImage image
                               && string.Equals(image.Path, path,
                                   StringComparison.OrdinalIgnoreCase);
                thumb.Classes.Set("selected", selected);
            }
        }

        private void MeasureTheStrip()
        {
            if (_watched is null || !IsEffectivelyVisible)
            {
                return;
            }

            var scroll = this.FindControl<ScrollViewer>(StripScrollName);
            // Before arrangement the viewport height is zero, and no capacity is reported then.
            if (scroll is null || scroll.Viewport.Height <= 0)
            {
                return;
            }

            var thumbs = this.FindControl<ItemsControl>(StripName);
            if (thumbs?.ItemsPanelRoot is not { } wrap)
            {
                return;
            }

            // Each panel child's bottom edge is translated into the scroll viewer's coordinates
            // and counted if it lies at or above the viewport foot, with half a unit of slack.
            // With a foot of 300, a child ending at 300.4 counts and one ending at 300.6 does not.
            // Children scrolled above also count, and a child with no translatable point does not.
            var foot = scroll.Viewport.Height;
            var rows = wrap.Children.Count(child =>
            {
                var bottom = child.TranslatePoint(
                    new Avalonia.Point(0, child.Bounds.Height), scroll);
                return bottom is { } p && p.Y <= foot + 0.5;
            });

            // Reports how many pictures end within the strip's view.
            _watched.ReportStripCapacity(
                Math.Min(_watched.VisibleImages.Count, rows));
        }

        // ---- Making the picture ---------------------------------------------

        /// <summary>
        /// The fade running on the picture in hand, or null when none is running.
        /// </summary>
        internal Animation PictureFade { get; private set; }

        /// <summary>
        /// Fades the new picture in, unless motion is off or reduced.
        /// </summary>
        private void FadeThePictureIn()
        {
            // Any running fade is stopped first and the image set to full opacity, so the new
            // picture shows fully when motion is off.
            StopFading();
            if (this.FindControl<Image>(PictureImageName) is not { } photo
                || !ThemeMotion.GetLive(this)
                || OsPreferences.GetReducedMotion(this)
                || ThemeMotion.Tokens() is not { } tokens)
            {
                return;
            }
            // Each fade gets its own token source, so StopFading cancels just this run.
            var cancel = new CancellationTokenSource();
            _fading = cancel;
            PictureFade = Fades.OpacityIn(
                TimeSpan.FromMilliseconds(tokens.PanelMs),
                SplineEasingFactory.FromToken(tokens.CurveToken));
            // Not awaited; it ends only through the token or on its own.
            PictureFade.RunAsync(photo, cancel.Token);
        }

        private void StopFading()
        {
            var fading = _fading;
            if (fading is not null)
            {
                // Cancel comes before Dispose, and clearing the field makes a repeat call a no-op.
                fading.Cancel();
                fading.Dispose();
                _fading = null;
                PictureFade = null;
                // Settled rather than wherever the run was cut off, so a picture
                // chosen before this one ended is never left half there.
                if (this.FindControl<Image>(PictureImageName) is { } photo)
                {
                    // Reached only when a fade had been started.
                    photo.Opacity = 1;
                }
            }
        }

        // ---- Taking the picture away ----------------------------------------

        /// <summary>
        /// How the picture reaches the clipboard. Replaceable, because the
        /// clipboard is the system's.
        /// </summary>
        internal Func<Control, ScenesViewModel, SceneImage, Task> CopyPictureAsync { get; set; }
            = ScenePictureActions.CopyAsync;

        /// <summary>
        /// How the picture is exported, and how an output folder is asked for.
        /// Replaceable, because the dialogs are the system's.
        /// </summary>
        internal Func<Control, ScenesViewModel, SceneImage, SceneExportFormat, Task> ExportPictureAsync { get; set; }
            = ScenePictureActions.ExportAsync;

        /// <summary>
        /// Takes the control and a dialog title and returns the chosen folder path, or null when
        /// none is chosen.
        /// </summary>
        internal Func<Control, string, Task<string>> PickFolderAsync { get; set; }
            = ScenePictureActions.PickFolderAsync;

        /// <summary>
        /// Without a picture in hand nothing happens. Otherwise the copy and its failure message go
        /// to RunPictureActionAsync.
        /// </summary>
        private async void CopyPicture_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ScenesViewModel vm && vm.PictureInHand is { } picture)
            {
                await vm.RunPictureActionAsync(() => CopyPictureAsync(this, vm, picture),
                    "The scene could not be copied.").ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Same path as the copy action, with the plain PNG format.
        /// </summary>
        private async void ExportPng_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ScenesViewModel vm && vm.PictureInHand is { } picture)
            {
                await vm.RunPictureActionAsync(
                    () => ExportPictureAsync(this, vm, picture, SceneExportFormat.Png),
                    "The copy could not be saved.").ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Differs from ExportPng_Click only in asking for SceneExportFormat.TransparentPng.
        /// </summary>
        private async void ExportTransparentPng_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ScenesViewModel vm && vm.PictureInHand is { } picture)
            {
                await vm.RunPictureActionAsync(
                    () => ExportPictureAsync(this, vm, picture, SceneExportFormat.TransparentPng),
                    "The copy could not be saved.").ConfigureAwait(true);
            }
        }

        /// <summary>
        /// A blank or whitespace-only path is ignored, keeping the current output folder.
        /// </summary>
        internal void TakeChosenFolder(string chosen)
        {
            if (DataContext is ScenesViewModel vm && !string.IsNullOrWhiteSpace(chosen))
            {
                vm.OutputDirectory = chosen;
            }
        }

        private async void ChooseOutputFolder_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ScenesViewModel vm)
            {
                return;
            }
            await vm.RunPictureActionAsync(async () =>
            {
                var chosen = await PickFolderAsync(this, "Choose an output folder")
                    .ConfigureAwait(true);
                // A null answer means no folder was chosen, and the output directory stays as it
                // is.
                if (chosen is not null)
                {
                    TakeChosenFolder(chosen);
                }
            }, "The folder could not be chosen.").ConfigureAwait(true);
        }

        /// <summary>
        /// EnsureReady runs before Instance is read, on every attachment of the zoom element.
        /// </summary>
        private void Zoom_Attached(object sender, VisualTreeAttachmentEventArgs e)
        {
            ZoomCursor.EnsureReady();
            if (sender is InputElement element)
            {
                element.Cursor = ZoomCursor.Instance;
            }
        }
    }
}
