/*
 * Starts the desktop app by building and starting the service host, then resolving the main window
 * and its view model from that host and wiring their shared pieces. After that it attaches a
 * UI-thread fault backstop, the close sequence, the start-up update offer and, on Linux, a
 * launcher offer. The host must exist before any of these, since each draws its services from it.
 * The fault backstop counts faults in a local captured by its handler, so reporting stops after a
 * fixed number while handling never does. On close, the worker is asked to retire within a short
 * wait whose failures are ignored.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using DradeDor.Composition;
using DradeDor.Controls;
using DradeDor.Diagnostics;
using DradeDor.Navigation;
using DradeDor.Onboarding;
using DradeDor.Platform;
using DradeDor.Sections.Settings;
using DradeDor.Themes;
using DradeDor.Update;
using DradeDor.Views;
using DradeDor.Wizard;
using Calletec.Infrastructure.Journal;
using Calletec.Telemetry;
using Calletec.Worker.Client;
using Calletec.Worker.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DradeDor
{
    public sealed partial class App : Avalonia.Application
    {
        /// <summary>
        /// Shown only when the reporter returned true for this fault; past the cap or after a
        /// failed save, the unsaved copy is posted instead.
        /// </summary>
        internal const string UiThreadFaultCopy =
            "Something in Calletec failed, and Calletec kept running. A report was saved on this computer.";
        internal const string UiThreadFaultUnsavedCopy =
            "Something in Calletec failed, and Calletec kept running.";
        /// <summary>
        /// Faults per subscription that get saved and sent; with 10, the eleventh and later faults
        /// are only handled and announced.
        /// </summary>
        internal const int UiThreadReportCap = 10;

        // Retiring the worker on the way out is bounded and best-effort: an unreachable or slow
        // worker is never worth blocking the close.
        private static readonly System.TimeSpan WorkerGoodbyeTimeout = System.TimeSpan.FromSeconds(2);

        /// <summary>
        /// Kept as a field so the close coordinator lives as long as the app; the ShutdownRequested
        /// handler reads it on every request.
        /// </summary>
        private AppClose? _close;
        /// <summary>
        /// Holding the disposable keeps the detach available for the app's lifetime.
        /// </summary>
        private System.IDisposable? _uiThreadFaults;

        public override void Initialize()
        {
            CloseTip.Install();
            FocusRingRoom.Install();
            AvaloniaXamlLoader.Load(this);
            // Applied after the XAML load, so the OS text scale acts on the application as loaded.
            OsPreferences.ApplyTextScale(this, OsPreferences.ReadTextScale());
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // The wiring below runs only under a classic desktop lifetime; under any other
            // lifetime no host is built, yet the start-up phase is still marked complete.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // The host is started before any service is resolved, so its hosted services are
                // already running when the window is created.
                var host = AppHost.Build();
                host.Start();

                var window = host.Services.GetRequiredService<MainWindow>();
                var viewModel = host.Services.GetRequiredService<MainWindowViewModel>();
                // The current value is copied first, then kept in step by the event; posting means
                // the bound property only changes on the UI thread, whichever thread raises the
                // event.
                viewModel.UpdatingJobHistory = JournalConversion.IsUpdating;
                JournalConversion.UpdatingChanged += () =>
                    Dispatcher.UIThread.Post(() => viewModel.UpdatingJobHistory = JournalConversion.IsUpdating);
                viewModel.Shell = host.Services.GetRequiredService<RootShellViewModel>();
                viewModel.CloseAsk = host.Services.GetRequiredService<WindowCloseAsk>();
                viewModel.Busy = host.Services.GetRequiredService<ShellBusy>();
                // The view model is fully filled before it becomes the DataContext and the window
                // becomes the main window.
                window.DataContext = viewModel;
                desktop.MainWindow = window;
                var settings = host.Services.GetRequiredService<ISettingsStore>();
                // Registered after the host exists: the recorded consent reads the settings
                // store, and the telemetry DSN is the build's own stamp.
                _uiThreadFaults = CatchUiThreadFaults(
                    Program.InstalledCrashReporter
                    ?? Program.NewCrashReporter(DradeDor.Diagnostics.FileCrashSink.Default()),
                    host.Services.GetRequiredService<StatusAreaViewModel>(),
                    () => settings.CrashReportsConsent,
                    SentryCrashGate.ReadDsn());
                // The close coordinator gets the host, the worker retire step, a check for whether
                // any window is still open, a way to shut down, and the writer for every live
                // draft autosave.
                _close = AppClose.Compose(
                    host,
                    TellTheWorkerItMayGoAsync,
                    () => desktop.Windows.Count > 0,
                    () => desktop.Shutdown(),
                    DraftAutosaver.WriteEveryLiveAutosaver);
                // Every shutdown request is routed through the coordinator, which receives the
                // event args.
                desktop.ShutdownRequested += (_, e) => _close.OnShutdownRequested(e);
                // The returned task is not awaited, so start-up carries on while the update offer
                // runs.
                host.Services.GetRequiredService<UpdateCoordinator>().OfferAtStartupAsync(
                    host.Services.GetRequiredService<IConsentRecord>());
                if (System.OperatingSystem.IsLinux())
                {
                    // The one-time in-app offer of a launcher entry. The icon is passed as a
                    // thunk so it is only read when the offer needs it.
                    LinuxAddToAppsOffer.OfferOnce(
                        host.Services.GetRequiredService<INoticeBox>(),
                        LinuxDesktopPlaces.ThisProcess(
                            host.Services.GetRequiredService<IAppDataPaths>()),
                        host.Services.GetRequiredService<IConsentRecord>(),
                        true,
                        LinuxAddToAppsOffer.ReadIcon);
                }
            }

            // Runs under every lifetime, after the desktop wiring when there is one.
            GuiStartupPhase.Complete();

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Backstop for UI-thread exceptions the direct paths miss. Each one is marked handled so
        /// the app keeps running; the first <see cref="UiThreadReportCap"/> are saved by the
        /// reporter and passed on for sending under the recorded crash-report consent, and every
        /// one is announced in the status area. Disposing the result detaches the handler.
        /// </summary>
        internal static System.IDisposable CatchUiThreadFaults(
            CrashReporter reporter,
            StatusAreaViewModel status,
            System.Func<bool>? recordedConsent = null,
            string? dsn = null,
            ICrashReportSender? reportSender = null)
        {
            System.ArgumentNullException.ThrowIfNull(reporter);
            System.ArgumentNullException.ThrowIfNull(status);
            // The counter is captured by the local handler, so each call to CatchUiThreadFaults
            // starts its own count at zero.
            int asked = 0; // UI-thread only, and that thread is the subscriber's whole life
            void Handler(object? sender, DispatcherUnhandledExceptionEventArgs e)
            {
                // Marked handled before anything else, so every fault, whether under the cap or
                // past it, leaves the app running.
                e.Handled = true;
                // Post-increment compares the old count: faults one to ten see 0 to 9 and pass,
                // and the eleventh sees 10 and fails.
                var underCap = asked++ < UiThreadReportCap;
                // Report is called only under the cap, and its result picks which copy the status
                // area shows.
                var saved = underCap
                    && reporter.Report(e.Exception,
                        "UI thread (Dispatcher.UIThread.UnhandledException), handled, the app kept running");
                if (underCap)
                {
                    // Sending is tried under the cap even when saving failed; with no consent
                    // function, consent counts as false.
                    CrashReportDispatch.Send(
                        e.Exception, recordedConsent?.Invoke() ?? false, dsn, reportSender);
                }
                try
                {
                    status.Post(
                        saved ? UiThreadFaultCopy : UiThreadFaultUnsavedCopy,
                        ToastSeverity.Error);
                }
                catch (System.Exception)
                {
                    // Swallow-all at the backstop's own output: a throw out of this handler
                    // re-enters the dispatcher's escalation, and the whole point is that the
                    // app keeps breathing after one bad frame.
                }
            }
            // Capped so a bad frame inside a render or layout pass, which then faults once per
            // repaint for the life of the process, cannot file one stack per frame. Past the cap
            // the fault is still handled; no further report is saved or sent.
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += Handler;
            return new Unsubscribe(
                () => Avalonia.Threading.Dispatcher.UIThread.UnhandledException -= Handler);
        }

        /// <summary>Runs its action exactly once, for however many times Dispose is called.
        /// Backs <see cref="CatchUiThreadFaults"/>'s detach, so disposing twice neither throws
        /// nor detaches twice.</summary>
        private sealed class Unsubscribe : System.IDisposable
        {
            private System.Action? _unsubscribe;
            public Unsubscribe(System.Action unsubscribe) => _unsubscribe = unsubscribe;
            /// <summary>
            /// Exchange swaps in null atomically, so only the first Dispose gets the action, even
            /// across threads; later calls see null and do nothing.
            /// </summary>
            public void Dispose() =>
                System.Threading.Interlocked.Exchange(ref _unsubscribe, null)?.Invoke();
        }

        /// <summary>
        /// Asks the worker to retire itself if it is idle. Bounded by
        /// <see cref="WorkerGoodbyeTimeout"/> and swallow-all — an unreachable or slow worker
        /// must never stand in the way of closing.
        /// </summary>
        private static async Task TellTheWorkerItMayGoAsync(IHost host)
        {
            try
            {
                // Resolving the options sits inside the try as well, so a failed resolution cannot
                // block closing either.
                var options = host.Services.GetRequiredService<WorkerHostOptions>();
                // Passing default supplies no cancellation token, so the timeout is the only bound
                // on this wait.
                await WorkerClient.TryRetireIdleWorkerAsync(
                    options.LockPath,
                    WorkerGoodbyeTimeout,
                    default).ConfigureAwait(false);
            }
            catch (System.Exception)
            {
            }
        }
    }
}
