/*
 * The program's start. `dradedor worker` runs the background worker and nothing else; any other
 * start is the desktop app. The app first lets Velopack handle its install and update hooks, then
 * puts the crash reporter in place, takes this install's one-window guard, and starts Avalonia
 * (X11 with software rendering on Linux). A failure that escapes the start is reported and said
 * in plain words, as a start-up or a runtime failure depending on how far the app got.
 */
using Avalonia;
using Avalonia.Threading;
using Calletec.Worker.Hosting;
using DradeDor.Composition;
using DradeDor.Diagnostics;
using DradeDor.Platform;
using Velopack;

namespace DradeDor;

public static class Program
{
    /// <summary>Opt-in: a fault is raised on the UI thread once the window has opened.</summary>
    internal const string UiFaultProbeVariable = "CALLETEC_VERIFY_UI_FAULT_AFTER_WINDOW";

    /// <summary>Opt-in: a fault is raised inside a rendered frame once the window has opened.</summary>
    internal const string CompositorFailureProbeVariable = "CALLETEC_VERIFY_COMPOSITOR_FAILURE";

    /// <summary>How long a second window waits for the first to let go of the guard.</summary>
    internal static readonly TimeSpan WindowHandOver = TimeSpan.Zero;

    internal const string AlreadyRunningCopy = "Calletec is already open on this computer.";

    /// <summary>The crash reporter Main put in place; null before, and in the worker.</summary>
    public static CrashReporter? InstalledCrashReporter { get; private set; }

    /// <summary>A crash reporter writing to <paramref name="sink"/>.</summary>
    public static CrashReporter NewCrashReporter(FileCrashSink sink) => new(sink);

    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack's install, update and uninstall hooks run first and may end the process.
        VelopackApp.Build().Run();

        if (args.Length > 0 && string.Equals(args[0], AppWorkerEntry.Verb, StringComparison.Ordinal))
        {
            // The worker's own telemetry name, which its hosts and the startup log read.
            Environment.SetEnvironmentVariable("CALLETEC_TELEMETRY_SERVICE", "calletec.worker");
            return AppWorkerEntry.Run(args);
        }

        var reporter = NewCrashReporter(FileCrashSink.Default()).InstallProcessHandlers();
        InstalledCrashReporter = reporter;
        try
        {
            using var window = AppInstanceLock.Acquire(
                AppInstanceLock.PathFor(AppContext.BaseDirectory),
                WindowHandOver,
                whenHeld: null,
                out var refused,
                line => Console.Error.WriteLine(line));
            if (refused)
            {
                Console.Error.WriteLine(AlreadyRunningCopy);
                return 0;
            }
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception fault)
        {
            var kind = GuiStartupPhase.FailureKind;
            var written = reporter.Report(fault, "Main, " + kind);
            StartupFailureSurface.ShowBlocking(reporter.Folder, written, kind);
            return 1;
        }
    }

    /// <summary>The Avalonia app; also what the designer builds.</summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>().UsePlatformDetect();
        if (OperatingSystem.IsLinux())
        {
            builder = LinuxWslAvaloniaPlatform.ApplyWslSoftwareRendering(builder);
        }
        return builder.LogToTrace();
    }

    /// <summary>
    /// When <see cref="CompositorFailureProbeVariable"/> is set, raises one fault inside the next
    /// rendered frame of the main window, to verify the app keeps running through it.
    /// </summary>
    internal static void ScheduleCompositorFailureForVerificationIfRequested()
    {
        if (!IsRequested(CompositorFailureProbeVariable))
        {
            return;
        }
        Dispatcher.UIThread.Post(() =>
        {
            var window = (Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            window?.RequestAnimationFrame(_ =>
                throw new InvalidOperationException("Verification: a fault inside a rendered frame."));
        });
    }

    /// <summary>
    /// When <see cref="UiFaultProbeVariable"/> is set, raises one fault on the UI thread shortly
    /// after the window opened, to verify the UI-thread backstop; disposing the result calls it off.
    /// </summary>
    internal static IDisposable? ScheduleUiFaultAfterWindowForVerificationIfRequested()
    {
        if (!IsRequested(UiFaultProbeVariable))
        {
            return null;
        }
        return DispatcherTimer.RunOnce(
            () => throw new InvalidOperationException("Verification: a fault on the UI thread after the window opened."),
            TimeSpan.FromSeconds(1));
    }

    private static bool IsRequested(string variable) =>
        Environment.GetEnvironmentVariable(variable) is "1" or "true";
}
