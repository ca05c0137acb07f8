/*
 * Runs the uv executable named in the runtime options for one invocation at a time. It creates the
 * working directory, writes each input file through a replaceable writer, then launches the tool
 * through ChildProcess with optional line-by-line output. Preparation and start failures become a
 * UvResult with exit code -1 and a readable sentence. Each input file is recorded before it is
 * written, and a finally block restores every recorded file whatever the outcome, cancellation
 * included. Restoring touches only files whose content names the trust-mark wheel address: it
 * writes that content back and removes the wheel staged beside it.
 */
using Calletec.Runtime.Provisioning;
using Calletec.Runtime.Resolution;

namespace Calletec.Infrastructure.Runtime;

/// <summary>
/// Runs uv through the same bounded launcher every other back-end child process uses, with the
/// working directory and environment each invocation names.
/// </summary>
/// <remarks>
/// Stateless apart from the resolved executable, so one instance can be shared by concurrent
/// requests. Nothing here holds a lock file, a child process or a temporary directory between
/// calls except the call in flight.
/// </remarks>
public sealed class ProcessUvRunner : IUvRunner
{
    /// <summary>
    /// Only its presence in an input file's content is tested, to decide whether that file needs
    /// restoring after the run.
    /// </summary>
    private const string TrustMarkWheelAddress =
        "https://downloads.example/runtime/trustmark/4a1a3ce97b3f81bb00b73bed4512038171508f87/trustmark-0.9.2-py3-none-any.whl";

    /// <summary>
    /// The name the staged wheel copy has beside an input file; deleting it depends on this name
    /// alone.
    /// </summary>
    private const string TrustMarkWheelFileName = "trustmark-0.9.2-py3-none-any.whl";

    /// <summary>
    /// Appended on its own line after the not-prepared sentence when the failure is recognised as a
    /// full volume or quota.
    /// </summary>
    private const string StorageFullLine = "calletec: the volume is full or over its quota";

    private readonly RuntimeOptions _options;
    /// <summary>
    /// The public constructor supplies WriteInputFileAsync; the internal one lets another writer
    /// stand in while the rest of the run stays the same.
    /// </summary>
    private readonly Func<UvInputFile, CancellationToken, Task> _writeInputFile;

    /// <summary>Runs uv at the executable the options name.</summary>
    /// <param name="options">Names the uv executable this run uses.</param>
    public ProcessUvRunner(RuntimeOptions options)
        : this(options, WriteInputFileAsync)
    {
    }

    internal ProcessUvRunner(RuntimeOptions options, Func<UvInputFile, CancellationToken, Task> writeInputFile)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(writeInputFile);
        _options = options;
        _writeInputFile = writeInputFile;
    }

    /// <summary>Runs the invocation, writing its input file first and restoring it afterwards.</summary>
    public Task<UvResult> RunAsync(UvInvocation invocation, CancellationToken cancellationToken = default) =>
        RunAsync(invocation, liveOutput: null, cancellationToken);

    /// <summary>
    /// Runs the invocation and reports each line of its output as the tool writes it, so a check
    /// that takes a while reads "Resolved 214 packages…" instead of holding its own line for the
    /// whole of it.
    /// </summary>
    public async Task<UvResult> RunAsync(
        UvInvocation invocation,
        IProgress<string>? liveOutput,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        // A null progress gives a null callback rather than a delegate that does nothing.
        var onOutputLine = liveOutput is null ? null : new Action<string>(liveOutput.Report);
        // Tracks what was being prepared when a failure hits. It starts as the working directory,
        // so a failure creating it names that folder, and it moves to each input file's path
        // before that file is touched.
        var preparing = invocation.WorkingDirectory ?? string.Empty;
        var written = new List<UvInputFile>(invocation.InputFiles.Count);
        try
        {
            try
            {
                // A null or empty working directory is not created here; a named one is created
                // with its parents.
                if (!string.IsNullOrEmpty(invocation.WorkingDirectory))
                    Directory.CreateDirectory(invocation.WorkingDirectory);
                foreach (var file in invocation.InputFiles)
                {
                    preparing = file.Path;
                    // A bare file name has no folder, so nothing is created for it.
                    var folder = Path.GetDirectoryName(file.Path);
                    if (!string.IsNullOrEmpty(folder))
                        Directory.CreateDirectory(folder);
                    // Remembered before the write, so a write that half happened is still
                    // restored afterwards.
                    written.Add(file);
                    await _writeInputFile(file, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // OperationCanceledException derives from SystemException, so this rethrow must
                // stay before the handler below, or cancellation would be reported as a
                // preparation failure.
                throw;
            }
            catch (SystemException cannotPrepare)
            {
                // The sentence names the path held in preparing. For example, if the first file
                // was written and the second file's folder could not be created, it names the
                // second file; the first is still restored in finally.
                var notPrepared = UvFailureReason.InstallNotPreparedLine(preparing, cannotPrepare.Message);
                if (IsStorageFull(cannotPrepare))
                    notPrepared += Environment.NewLine + StorageFullLine;
                // Exit code -1 with empty standard output marks a run that never started; the
                // sentence goes where standard error would.
                return new UvResult(-1, string.Empty, notPrepared);
            }

            ProcessRunResult output;
            try
            {
                // The live callback is handed to the launcher, and the invocation's own arguments,
                // directory and environment pass through unchanged.
                output = await ChildProcess
                    .RunAsync(
                        _options.UvExecutable,
                        invocation.Arguments,
                        invocation.WorkingDirectory,
                        invocation.Environment,
                        cancellationToken,
                        onOutputLine)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // As above, cancellation propagates instead of becoming a not-started result.
                throw;
            }
            catch (SystemException cannotStart)
            {
                // Reached when the launcher throws a SystemException; the exit code is -1, as for
                // a preparation failure.
                return new UvResult(-1, string.Empty, UvFailureReason.ToolNotStartedLine(cannotStart.Message));
            }

            // A run that started keeps its real exit code and standard output; only standard error
            // may gain a stopped note.
            return new UvResult(output.ExitCode, output.StandardOutput, WithTerminationNoted(output));
        }
        finally
        {
            // Runs on success, failure and cancellation alike, over exactly the files recorded so
            // far.
            RestoreAll(written);
        }
    }

    private static void RestoreAll(IReadOnlyList<UvInputFile> written)
    {
        foreach (var file in written)
        {
            try
            {
                RestoreLockRecord(file);
            }
            catch (SystemException)
            {
                // Best effort, and always: this block runs on every invocation whether or not
                // preparing rewrote anything, so it must never mask what the invocation returns,
                // including the "couldn't be written" line above.
            }
        }
    }

    /// <summary>
    /// Out of room for an input file is its own sentence, not just the write's error's wording.
    /// </summary>
    private static bool IsStorageFull(Exception error) => StorageFault.IsStorageFull(error);

    /// <summary>
    /// Writes an input file, with the trust-mark package's requirements rewritten for the file's
    /// location.
    /// </summary>
    private static Task WriteInputFileAsync(UvInputFile file, CancellationToken cancellationToken)
    {
        // RewriteRequirements receives the file's own path, so the rewritten content can depend on
        // where the file lands.
        var content = TrustMarkWheel.RewriteRequirements(file.Content, file.Path);
        return File.WriteAllTextAsync(file.Path, content, cancellationToken);
    }

    private static void RestoreLockRecord(UvInputFile file)
    {
        // A file whose original content never named the wheel address is left as written and has
        // no staged wheel to remove.
        if (!file.Content.Contains(TrustMarkWheelAddress, StringComparison.Ordinal))
            return;

        try
        {
            // Puts the invocation's original content back, undoing the rewrite made before the
            // run.
            File.WriteAllText(file.Path, file.Content);
        }
        finally
        {
            // Runs even if the write back throws, so the staged wheel is removed either way; a
            // throw from here is swallowed by RestoreAll.
            DeleteStagedWheel(file);
        }
    }

    /// <summary>
    /// Takes back the copy of the trust-mark package that sits beside the input file, so a restore
    /// that fails partway still doesn't leave it behind.
    /// </summary>
    private static void DeleteStagedWheel(UvInputFile file)
    {
        var folder = Path.GetDirectoryName(file.Path);
        // A bare file name falls back to the current directory, where a relative write of that
        // name would have landed.
        if (string.IsNullOrEmpty(folder))
            folder = Directory.GetCurrentDirectory();
        var staged = Path.Combine(folder, TrustMarkWheelFileName);
        if (File.Exists(staged))
            File.Delete(staged);
    }

    /// <summary>Adds a visible note when the process looks stopped, so a user never sees a summary with nothing behind it.</summary>
    private static string WithTerminationNoted(ProcessRunResult result)
    {
        // LooksStopped is given the exit code and both streams; when it answers no, standard error
        // comes back unchanged.
        if (!UvFailureReason.LooksStopped(result.ExitCode, result.StandardError, result.StandardOutput))
            return result.StandardError;
        // The note goes after whatever standard error already holds and is followed by a line
        // break.
        return result.StandardError + UvFailureReason.ToolStoppedLine(result.ExitCode) + Environment.NewLine;
    }
}
