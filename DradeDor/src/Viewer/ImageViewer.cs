/*
 * Keeps at most one open viewer view model and swaps it atomically. Each Show builds a view model
 * for one image or a set position, swaps it in, disposes the one it replaced, starts its opening
 * and posts a Changed notice. Close swaps in null instead. Each view model receives Close as its
 * callback, so it can shut itself through the same path.
 */
using Avalonia.Threading;
using DradeDor.Controls;
using DradeDor.Motion;
using DradeDor.Navigation;
using DradeDor.Wizard.FolderBrowsing;

namespace DradeDor.Viewer
{
    // The concrete viewer. One replaceable state holder; change announcements go out through
    // the dispatcher, so open and close can be called from any thread. Collaborators not
    // supplied fall back to production ones.
    public sealed class ImageViewer : IImageViewer
    {
        private readonly IUiDispatcher _dispatcher;
        private readonly TimeProvider _clock;
        private readonly IOriginalImageLoader _images;
        private readonly bool _reducedMotion;
        /// <summary>
        /// Null while nothing is open, and written only through Interlocked.Exchange.
        /// </summary>
        private ImageViewerViewModel? _current;

        public ImageViewer(
            IUiDispatcher dispatcher,
            IMotionSettings? motion = null,
            IOriginalImageLoader? images = null,
            TimeProvider? clock = null)
        {
            ArgumentNullException.ThrowIfNull(dispatcher);
            _dispatcher = dispatcher;
            _clock = clock ?? TimeProvider.System;
            // Read once here, so every view model gets the setting as it was when the viewer was
            // built.
            _reducedMotion = motion?.ReducedMotion ?? false;
            _images = images ?? new BitmapOriginalImageLoader(new FileSystemFolderBrowseSource());
        }

        public event EventHandler? Changed;

        public ImageViewerViewModel? Current => Volatile.Read(ref _current);

        public void Show(string path, string caption)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            ArgumentException.ThrowIfNullOrWhiteSpace(caption);
            Open(new ImageViewerViewModel(path, caption, Close, _images, _dispatcher, _reducedMotion) { Clock = _clock });
        }

        public void Show(IImageViewerSet walk, int index)
        {
            ArgumentNullException.ThrowIfNull(walk);
            Open(new ImageViewerViewModel(walk, index, Close, _images, _dispatcher, _reducedMotion) { Clock = _clock });
        }

        public void Close()
        {
            // Only one of several racing Close calls gets the non-null value, so the view model is
            // disposed and announced once.
            var closing = Interlocked.Exchange(ref _current, null);
            if (closing is null) return;
            closing.Dispose();
            Announce();
        }

        private void Open(ImageViewerViewModel open)
        {
            // The replaced view model, if any, is disposed before the new one begins opening.
            Interlocked.Exchange(ref _current, open)?.Dispose();
            open.BeginOpening();
            Announce();
        }

        /// <summary>
        /// The handler runs later on the dispatcher, so Current may have changed again by the time
        /// subscribers read it.
        /// </summary>
        private void Announce()
            => _dispatcher.Post(() => Changed?.Invoke(this, EventArgs.Empty));
    }
}
