/*
 * Keeps the window placed on a usable screen by calling the screen guard at four points: before
 * Show, once on first open, on every activation and after each arrange pass. The guard is detached
 * again on close. Closing is cancelled when the view model's close prompt takes over. After the
 * window opens, two verification hooks are scheduled once each, and the second returns a
 * disposable that the window holds until close.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using DradeDor.Platform;

namespace DradeDor.Views
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Set only by the post-open probe handler and cleared on close, so it is null before the
        /// window opens.
        /// </summary>
        private IDisposable? _uiFaultAfterWindow;

        public MainWindow()
        {
            InitializeComponent();
            // Opened handlers run in subscription order, so the screen guard is applied before
            // either verification hook is scheduled.
            Opened += OnOpenedApplyScreenGuard;
            Activated += OnActivatedApplyScreenGuard;
            Opened += OnOpenedScheduleCompositorFailureForVerificationIfRequested;
            Opened += OnOpenedScheduleUiFaultAfterWindowForVerificationIfRequested;
            Closed += OnClosedDetachScreenGuard;
        }

        // Apply the placement at the call site, before the Window is created/shown.
        public override void Show()
        {
            MainWindowScreenGuard.PrepareAndApplyBeforeShow(this);
            base.Show();
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            ArgumentNullException.ThrowIfNull(e);
            // Cancels only when the data context is this view model, it has a CloseAsk, and TryAsk
            // returns true. In every other case the window closes normally.
            if (DataContext is MainWindowViewModel model
                && model.CloseAsk is { } ask
                && ask.TryAsk(e.CloseReason, e.IsProgrammatic, Close))
            {
                e.Cancel = true;
            }

            // Runs after Cancel is decided, so the base handling sees the final flag.
            base.OnClosing(e);
        }

        // Re-assert the guarded position after each arrange pass.
        protected override void ArrangeCore(Rect finalRect)
        {
            base.ArrangeCore(finalRect);
            // Runs after the base arrange so the guard works on the settled layout.
            MainWindowScreenGuard.TryReassertPositionAfterArrange(this);
        }

        private void OnOpenedApplyScreenGuard(object? sender, EventArgs e)
        {
            // One-shot: the handler detaches itself before applying the guard.
            Opened -= OnOpenedApplyScreenGuard;
            MainWindowScreenGuard.ApplyOnOpened(this);
        }

        private void OnActivatedApplyScreenGuard(object? sender, EventArgs e)
            => MainWindowScreenGuard.ApplyOnActivated(this);

        private void OnOpenedScheduleCompositorFailureForVerificationIfRequested(object? sender, EventArgs e)
        {
            // One-shot verification hook for open-window runtime compositor failure recovery.
            Opened -= OnOpenedScheduleCompositorFailureForVerificationIfRequested;
            Program.ScheduleCompositorFailureForVerificationIfRequested();
        }

        private void OnOpenedScheduleUiFaultAfterWindowForVerificationIfRequested(object? sender, EventArgs e)
        {
            // Opted-in UI fault probe, scheduled once after the window has opened.
            Opened -= OnOpenedScheduleUiFaultAfterWindowForVerificationIfRequested;
            _uiFaultAfterWindow = Program.ScheduleUiFaultAfterWindowForVerificationIfRequested();
        }

        private void OnClosedDetachScreenGuard(object? sender, EventArgs e)
        {
            // Once per window: detach the screen guard and dispose the pending fault probe.
            Closed -= OnClosedDetachScreenGuard;
            MainWindowScreenGuard.Detach(this);
            _uiFaultAfterWindow?.Dispose();
            // Cleared after disposing so the same probe is never disposed twice through this
            // field.
            _uiFaultAfterWindow = null;
        }
    }
}
