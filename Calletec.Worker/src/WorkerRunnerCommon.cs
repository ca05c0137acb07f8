/*
 * Shared helpers for worker steps that run a child process: formatting its arguments, keeping the
 * last lines of its output in a bounded queue, and turning a finished ProcessResult into a return,
 * an OperationCanceledException, or an InvalidOperationException with a plain sentence for the
 * owner. ThrowIfFailed checks a timeout, then an output fault, then the exit code. Only for a
 * failing exit does it ask CauseOf to classify the child's last stderr lines. The owner sentences
 * switch on the exact phase strings render and train, and any other phase gets generic wording.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Calletec.Worker.Training;
using Calletec.Infrastructure.Processes;

namespace Calletec.Worker;

/// <summary>
/// Small argument helpers for building a child's command line and checking the options it needs.
/// </summary>
internal static class ChildCommands
{
    /// <summary>
    /// Formats a number the way the process boundary needs it — using <c>.</c> for the decimal point —
    /// whatever the machine's own culture is.
    /// </summary>
    public static string Fmt(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Only null and the empty string become null; whitespace is kept as given.
    /// </summary>
    public static string? NullIfEmpty(string? value) =>
        string.IsNullOrEmpty(value) ? null : value;

    public static void RequireOption(string? value, string what)
    {
        // Null and empty both fail, and the message always speaks of rendering, whatever option is
        // named by what.
        if (string.IsNullOrEmpty(value))
            throw new InvalidOperationException(
                $"Rendering needs {what}, which is not configured on this machine. Set it (or its env override) before rendering.");
    }
}

internal static class WorkerRunnerCommon
{
    /// <summary>How many recent lines of a child's output a failure reports.</summary>
    public const int LogTailLimit = 25;

    public static void AppendTail(ConcurrentQueue<string> tail, string line)
    {
        tail.Enqueue(line);
        while (tail.Count > LogTailLimit)
            tail.TryDequeue(out _);
    }

    public static void ThrowIfCancelled(ProcessResult result, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Either signal is enough. A child that exited 0 still counts as cancelled if the token
        // was cancelled, and the exception carries that token.
        if (result.Cancelled || cancellationToken.IsCancellationRequested)
            throw new OperationCanceledException(cancellationToken);
    }

    /// <summary>
    /// Turns a finished child's outcome into a failure the owner can read, naming which ending it was:
    /// a timeout says the step stopped making progress, an output fault says its progress could not be
    /// read, and only a failing exit says the child itself failed. Messages stay plain — no device, tool
    /// or class names, no user path; <paramref name="saved"/> speaks of images for a render.
    /// </summary>
    public static void ThrowIfFailed(ProcessResult result, string phase, int saved = 0)
    {
        ArgumentNullException.ThrowIfNull(result);

        // The timeout is checked first, so a timed-out child that also exited non-zero or had an
        // output fault is reported as stalled.
        if (result.TimedOut)
            throw new InvalidOperationException(OwnerStalled(phase, saved));

        // This is checked before the exit code, so an output fault fails the step even when the
        // child exited 0.
        if (result.OutputFault is { } fault)
            // The fault is wrapped rather than dropped: its text is not for the owner, and keeping it as
            // the inner exception lets a developer still find it.
            throw new InvalidOperationException(OwnerUnreadOutput(phase, saved), fault);

        // Only a run with no timeout, no output fault and a zero exit returns.
        if (result.ExitCode == 0)
            return;

        // CauseOf is consulted only here, for a non-zero exit.
        throw new InvalidOperationException(OwnerFailure(phase, saved, CauseOf(result)));
    }

    /// <summary>True when the child did not end cleanly — a failing exit, a timeout, or an output fault.</summary>
    public static bool Failed(ProcessResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Cancellation is not among these conditions, so a cancelled run with exit code 0 reads as
        // not failed.
        return result.ExitCode != 0 || result.TimedOut || result.OutputFault is not null;
    }

    /// <summary>
    /// Puts one line naming the output fault, if there was one, in the job's log tail
    /// (worded by <see cref="UnreadOutputLine"/>).
    /// </summary>
    public static void NoteOutputFault(ConcurrentQueue<string> tail, ProcessResult result)
    {
        ArgumentNullException.ThrowIfNull(tail);
        ArgumentNullException.ThrowIfNull(result);
        // Nothing is appended when there was no fault.
        if (result.OutputFault is { } fault)
            AppendTail(tail, UnreadOutputLine(fault));
    }

    /// <summary>The line <see cref="NoteOutputFault"/> puts in a job's own log tail for an output
    /// fault — the fault's type and its message.
    /// </summary>
    public static string UnreadOutputLine(Exception fault)
    {
        ArgumentNullException.ThrowIfNull(fault);
        // For an IOException with the message Broken pipe, the line ends IOException: Broken pipe;
        // only the short type name is used.
        return $"[worker] Calletec stopped reading the output here: {fault.GetType().Name}: {fault.Message}";
    }

    /// <summary>
    /// Which kind of ordinary run failure the child's own last error lines name, reading only the
    /// child's stderr (<see cref="OutputChannel.StandardError"/>) and only its tail: the child's stdout can
    /// carry user-controlled text.
    /// </summary>
    public static ChildFailureCause CauseOf(ProcessResult result)
    {
        // TakeLast runs after the stderr filter, so these are the last 25 error lines, however
        // many stdout lines came after them.
        ArgumentNullException.ThrowIfNull(result);

        // Which channel a line arrived on is read off the line's own structured channel, not a text prefix.
        var lines = result.Output
            .Where(line => line.Channel == OutputChannel.StandardError)
            .Select(line => line.Text)
            .TakeLast(LogTailLimit)
            .ToArray();
        // Out of memory is tested first, so a tail with both an out-of-memory line and a busy line
        // is classed as OutOfMemory.
        if (lines.Any(IsOutOfMemoryLine))
            return ChildFailureCause.OutOfMemory;
        if (lines.Any(IsGpuBusyLine))
            return ChildFailureCause.GpuBusy;

        // An empty stderr tail also ends here.
        return ChildFailureCause.Unknown;
    }

    /// <summary>Whether a line carries one of the substrings an out-of-memory failure reports.</summary>
    private static bool IsOutOfMemoryLine(string line) =>
        OutOfMemorySignatures.Any(signature => line.Contains(signature, StringComparison.OrdinalIgnoreCase));

    private static readonly string[] OutOfMemorySignatures = ["out of memory", "outofmemoryerror", "cuda oom"];

    /// <summary>Whether a line carries one of the substrings a busy or unavailable GPU reports.</summary>
    private static bool IsGpuBusyLine(string line) =>
        GpuBusySignatures.Any(signature => line.Contains(signature, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// These are matched case-insensitively as substrings anywhere in a line, so a line containing
    /// CUDAERRORDEVICESUNAVAILABLE also counts.
    /// </summary>
    private static readonly string[] GpuBusySignatures = ["busy or unavailable", "cudaErrorDevicesUnavailable"];

    // The owner-facing sentences below are plain: they say what was lost and what is still saved,
    // not raw device text.

    /// <summary>
    /// What was lost when a step stopped making progress. <paramref name="saved"/> tells the owner how
    /// many images were already written.
    /// </summary>
    public static string OwnerStalled(string phase, int saved = 0) => phase switch
    {
        "render" => saved switch
        {
            <= 0 => "Making the scene stopped making progress, so Calletec ended it. Your likeness is unchanged, and nothing " +
                 "left this machine.",
            1 => "Making the scene stopped making progress after one image, so Calletec ended it. It is saved, and nothing " +
                 "left this machine.",
            var many => $"Making the scene stopped making progress after {many} images, so Calletec ended it. They are " +
                        "saved, and nothing left this machine."
        },
        _ => "That step stopped making progress, so Calletec ended it. Nothing was changed, and nothing " +
             "left this machine."
    };

    /// <summary>
    /// What an ordinary failing exit says for this phase, with the cause <see cref="CauseOf"/> found.
    /// </summary>
    /// <remarks>
    /// A classifier miss (<c>ChildFailureCause.Unknown</c>) falls through to the neutral wording.
    /// </remarks>
    public static string OwnerFailure(string phase, int saved = 0, ChildFailureCause cause = ChildFailureCause.Unknown) =>
        phase switch
        {
            "render" => cause switch
            {
                ChildFailureCause.OutOfMemory => RenderStopped(saved,
                    because: "because your GPU ran out of memory, usually another program asking for it",
                    remedy: OutOfMemoryRemedy),
                ChildFailureCause.GpuBusy => RenderStopped(saved,
                    because: "because another program was using your GPU",
                    remedy: GpuBusyRemedy),
                _ => saved switch
                {
                    1 => "Making the scene stopped after one image. It is saved, and nothing left this machine.",
                    > 1 => $"Making the scene stopped after {saved} images. They are saved, and nothing " +
                           "left this machine.",
                    _ => "Making the scene stopped before an image was saved. Your likeness is unchanged, and nothing " +
                         "left this machine."
                }
            },
            "train" => "Training stopped while it was learning. Every hour already completed is saved, and " +
                       "nothing left this machine.",
            _ => "Calletec could not finish that step. Nothing was changed, and nothing left this machine."
        };

    /// <summary>
    /// Used when the child's own output could not be read. <paramref name="saved"/> tells the owner how
    /// many images were already written before the reading ran out.
    /// </summary>
    public static string OwnerUnreadOutput(string phase, int saved = 0) =>
        phase == "render"
            ? RenderStopped(saved, because: "because Calletec could not read its progress")
            : "Calletec could not finish that step because it could not read its progress. Nothing was " +
              "changed, and nothing left this machine.";

    /// <summary>
    /// Builds the render wording shared by the out-of-memory, GPU-busy and unread-output endings:
    /// saved picks the sentence, because is spliced into it, and a remedy, when given, is appended.
    /// </summary>
    private static string RenderStopped(int saved, string because, string? remedy = null)
    {
        // Zero and negative counts share the last arm. For saved 3 with the busy reason, the text
        // reads Making the scene stopped after 3 images because another program was using your
        // GPU, followed by They are saved.
        var outcome = saved switch
        {
            1 =>
                $"Making the scene stopped after one image {because}. It is saved, and nothing left this machine.",
            > 1 =>
                $"Making the scene stopped after {saved} images {because}. They are saved, and nothing left this machine.",
            _ =>
                $"Making the scene stopped {because}. Your likeness is unchanged, and nothing left this machine."
        };
        // The remedy follows after one space. OwnerUnreadOutput passes none, so its sentence ends
        // at the outcome.
        return remedy is null ? outcome : $"{outcome} {remedy}";
    }

    // What the owner can do when the GPU ran out of memory.
    private const string OutOfMemoryRemedy = "Close what you can spare, then try again.";
    // What the owner can do when another program was using the GPU.
    private const string GpuBusyRemedy = "Close that program, then try again.";
}
