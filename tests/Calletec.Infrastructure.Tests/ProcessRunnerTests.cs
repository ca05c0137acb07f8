/*
 * Runs real child processes through the runner. It checks that JSON progress lines become updates,
 * that output is kept with its channel, that exit codes and deadlines are reported, and that a
 * missing program throws.
 */
using Calletec.Infrastructure.Processes;

namespace Calletec.Infrastructure.Tests;

public sealed class ProcessRunnerTests
{
    [Fact]
    public async Task Progress_lines_become_updates_and_every_line_is_kept_by_channel()
    {
        // The scripts need /bin/sh and sleep, so on Windows the test returns early and passes
        // without running.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var updates = new List<ProgressUpdate>();
        // The script prints one JSON progress line, one plain line and one line to stderr, then
        // exits with 3.
        var result = await new ProcessRunner().RunAsync(
            new ProcessSpec
            {
                FileName = "/bin/sh",
                Arguments = ["-c", "echo '{\"current\": 1, \"total\": 4, \"path\": \"a.jpg\"}'; echo plain; echo oops >&2; exit 3"],
            },
            new SynchronousProgress<ProgressUpdate>(updates.Add));

        Assert.Equal(3, result.ExitCode);
        Assert.False(result.Cancelled);
        // Only the JSON line becomes an update; 1 of 4 gives the 25 percent checked below.
        var update = Assert.Single(updates);
        Assert.Equal(new ProgressUpdate(1, 4, "a.jpg"), update);
        Assert.Equal(25, update.Percent);
        // The plain line and the stderr line are not dropped; each stays in Output tagged with its
        // channel.
        Assert.Contains(new ProcessOutputLine(OutputChannel.StandardOutput, "plain"), result.Output);
        Assert.Contains(new ProcessOutputLine(OutputChannel.StandardError, "oops"), result.Output);
    }

    [Fact]
    public async Task A_deadline_stops_the_child_and_a_missing_program_refuses_to_start()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        // A 200 ms deadline against a 30 s sleep; TimedOut rather than Cancelled tells a deadline
        // apart from a caller's cancellation.
        var timedOut = await new ProcessRunner().RunAsync(new ProcessSpec
        {
            FileName = "sleep",
            Arguments = ["30"],
            Deadline = TimeSpan.FromMilliseconds(200),
        });
        Assert.True(timedOut.TimedOut);
        Assert.False(timedOut.Cancelled);

        // A program that cannot start throws instead of returning a result with an exit code.
        await Assert.ThrowsAsync<ProcessStartException>(() =>
            new ProcessRunner().RunAsync(new ProcessSpec { FileName = "/nonexistent/python3" }));
    }
}
