/*
 * Checks that App.CatchUiThreadFaults handles exceptions thrown by posted UI-thread work, so
 * RunJobs does not rethrow them. It also checks that past App.UiThreadReportCap faults no more
 * crash files are saved. The backstop is disposed at the end of the test.
 */
using Avalonia.Threading;
using DradeDor.Diagnostics;
using DradeDor.Navigation;

namespace DradeDor.Tests.Start;

[Collection("Avalonia UI thread")]
public sealed class UiThreadFaultCapTests
{
    [Fact]
    public void UI_thread_faults_are_handled_and_past_the_cap_no_more_reports_are_saved()
    {
        using var profile = new TempProfile();
        var reporter = new CrashReporter(new FileCrashSink(Path.Combine(profile.Root, "logs")));
        using var backstop = App.CatchUiThreadFaults(reporter, new StatusAreaViewModel());

        // Three faults past the cap are posted, and each is run at once by RunJobs, so every one
        // reaches the backstop in turn.
        for (var i = 0; i < App.UiThreadReportCap + 3; i++)
        {
            Dispatcher.UIThread.Post(() => throw new InvalidOperationException("bad frame"));
            Dispatcher.UIThread.RunJobs();
        }

        // Only the first cap's worth of faults leaves a file; the three extra ones are handled but
        // not saved.
        Assert.Equal(App.UiThreadReportCap, Directory.GetFiles(reporter.Folder, "crash-*.log").Length);
    }
}
