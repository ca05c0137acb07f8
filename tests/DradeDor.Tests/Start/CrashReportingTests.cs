/*
 * Tests CrashReporter saving a report file through FileCrashSink into a logs folder under a
 * temporary profile, and CrashReportDispatch deciding whether a report is sent at all. A report is
 * sent only when there is consent and the DSN is neither null nor blank; the counting Sender shows
 * how many sends happened.
 */
using DradeDor.Diagnostics;

namespace DradeDor.Tests.Start;

public sealed class CrashReportingTests
{
    private sealed class Sender : ICrashReportSender
    {
        public int Sent { get; private set; }
        public void Send(Exception fault, string dsn) => Sent++;
    }

    [Fact]
    public void A_report_is_saved_in_the_sink_folder_with_where_it_was_caught()
    {
        using var profile = new TempProfile();
        var reporter = new CrashReporter(new FileCrashSink(Path.Combine(profile.Root, "logs")));

        // Report returns true when it has saved the report.
        Assert.True(reporter.Report(new InvalidOperationException("boom"), "UI thread"));

        // Exactly one file named crash-*.log is written, and it records the place given as where
        // the fault was caught.
        var text = File.ReadAllText(Assert.Single(Directory.GetFiles(reporter.Folder, "crash-*.log")));
        Assert.Contains("Caught: UI thread", text);
        Assert.Contains("boom", text);
    }

    [Theory]
    [InlineData(true, "https://key@sentry.invalid/1", 1)]
    [InlineData(false, "https://key@sentry.invalid/1", 0)]
    [InlineData(true, null, 0)]
    [InlineData(true, "   ", 0)]
    public void A_report_leaves_the_computer_only_with_consent_and_a_dsn(bool consent, string? dsn, int sent)
    {
        var sender = new Sender();

        // Null and whitespace-only DSNs both count as no DSN, so no report is sent even with
        // consent.
        CrashReportDispatch.Send(new InvalidOperationException(), consent, dsn, sender);

        Assert.Equal(sent, sender.Sent);
    }
}
