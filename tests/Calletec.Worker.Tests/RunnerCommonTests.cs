/*
 * Checks the shared helpers the worker's runners use on a finished child process: how a stall or
 * failure becomes an exception message, how the failure cause is read from error output, and how a
 * duplicate-face report becomes one outcome per frame.
 */
using Calletec.Core.Rendering;
using Calletec.Infrastructure.Processes;
using Calletec.Worker.Render;

namespace Calletec.Worker.Tests;

public sealed class RunnerCommonTests
{
    /// <summary>
    /// Builds a ProcessResult from an exit code, a timeout flag and any number of channel-tagged
    /// lines; the second constructor argument is always false here.
    /// </summary>
    private static ProcessResult Result(int exit, bool timedOut = false, params (OutputChannel Channel, string Text)[] lines)
        => new(exit, false, lines.Select(l => new ProcessOutputLine(l.Channel, l.Text)).ToArray(), timedOut);

    [Fact]
    public void A_stalled_child_reads_as_stalled_even_when_it_also_failed()
    {
        // Exit code 1 together with a timeout still yields the stalled sentence, so a timeout
        // outranks a non-zero exit code.
        var e = Assert.Throws<InvalidOperationException>(() => WorkerRunnerCommon.ThrowIfFailed(Result(1, timedOut: true), "render", 2));
        Assert.Equal(WorkerRunnerCommon.OwnerStalled("render", 2), e.Message);
    }

    /// <summary>
    /// The expected cause is given as an int and cast to ChildFailureCause, so these rows depend on
    /// that enum's numbering.
    /// </summary>
    [Theory]
    [InlineData("CUDA out of memory. Tried to allocate 2 GiB", 1)]
    [InlineData("all CUDA-capable devices are busy or unavailable", 2)]
    [InlineData("Traceback (most recent call last):", 0)]
    public void The_cause_of_a_failure_is_read_from_the_childs_error_lines(string stderr, int cause)
        => Assert.Equal((ChildFailureCause)cause, WorkerRunnerCommon.CauseOf(Result(1, false, (OutputChannel.StandardError, stderr))));

    [Fact]
    public void Text_on_standard_output_never_names_the_cause()
        => Assert.Equal(ChildFailureCause.Unknown,
            WorkerRunnerCommon.CauseOf(Result(1, false, (OutputChannel.StandardOutput, "a prompt saying out of memory"))));

    [Fact]
    public void Duplicate_face_records_become_one_outcome_per_asked_frame_in_order()
    {
        const string json = """
            [{"path": "/f/b.png", "ok": true, "faceCount": 2},
             {"path": "/f/a.png", "ok": true, "faceCount": 1},
             {"path": "/f/c.png", "ok": false, "error": "unreadable"}]
            """;
        // Records arrive out of order and d.png has none, yet outcomes follow the asked list; a
        // failed or unreported frame is Skipped, and with the last argument 1, one face is Allowed
        // while two is a Hit.
        var outcomes = BackendDuplicateFaceCheck.Read(json, ["/f/a.png", "/f/b.png", "/f/c.png", "/f/d.png"], 1);
        Assert.Equal(["/f/a.png", "/f/b.png", "/f/c.png", "/f/d.png"], outcomes.Select(o => o.Path));
        Assert.Equal([DuplicateFaceVerdict.Allowed, DuplicateFaceVerdict.Hit, DuplicateFaceVerdict.Skipped, DuplicateFaceVerdict.Skipped], outcomes.Select(o => o.Verdict));
        Assert.True(outcomes[1].Hit);
        Assert.Equal("unreadable", outcomes[2].Error);
    }
}
