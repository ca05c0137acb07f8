/*
 * Starts a child process from a ProcessSpec, reads its standard output and error line by line and
 * waits for it to end. Every line is kept in the result and handed to onOutput as it arrives. A
 * stdout line that is a JSON object with "current" and "total" (and optionally "path") is a
 * progress line: {"current": 3, "total": 12, "path": "a.jpg"} becomes ProgressUpdate(3, 12,
 * "a.jpg"). Cancellation or the spec's deadline kills the whole process tree; the result then says
 * Cancelled or TimedOut rather than throwing. A child that cannot start throws
 * ProcessStartException.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Calletec.Infrastructure.Processes;

public sealed class ProcessRunner : IProcessRunner
{
    public async Task<ProcessResult> RunAsync(
        ProcessSpec spec,
        IProgress<ProgressUpdate>? progress = null,
        Action<ProcessOutputLine>? onOutput = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(spec);

        var startInfo = new ProcessStartInfo(spec.FileName)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in spec.Arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        if (!string.IsNullOrEmpty(spec.WorkingDirectory))
        {
            startInfo.WorkingDirectory = spec.WorkingDirectory;
        }

        if (spec.InjectPythonUtf8)
        {
            startInfo.Environment["PYTHONUTF8"] = "1";
            startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
        }

        foreach (var (name, value) in spec.Environment)
        {
            startInfo.Environment[name] = value;
        }

        using var process = new Process { StartInfo = startInfo };
        try
        {
            if (!process.Start())
            {
                throw new ProcessStartException(spec.FileName, new InvalidOperationException("No process was started."));
            }
        }
        catch (Win32Exception ex)
        {
            throw new ProcessStartException(spec.FileName, ex);
        }
        catch (InvalidOperationException ex)
        {
            throw new ProcessStartException(spec.FileName, ex);
        }

        spec.OnStarted?.Invoke(process);

        var output = new List<ProcessOutputLine>();
        void Take(OutputChannel channel, string text)
        {
            var line = new ProcessOutputLine(channel, text);
            lock (output)
            {
                output.Add(line);
            }

            onOutput?.Invoke(line);
            if (channel == OutputChannel.StandardOutput && progress is not null && TryReadProgress(text) is { } update)
            {
                progress.Report(update);
            }
        }

        var stdout = PumpAsync(process.StandardOutput, OutputChannel.StandardOutput, Take);
        var stderr = PumpAsync(process.StandardError, OutputChannel.StandardError, Take);

        using var deadline = spec.Deadline is { } limit ? new CancellationTokenSource(limit) : new CancellationTokenSource();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);

        var cancelled = false;
        var timedOut = false;
        try
        {
            await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            timedOut = !cancellationToken.IsCancellationRequested && deadline.IsCancellationRequested;
            cancelled = !timedOut;
            Kill(process);
            // The tree is gone; wait for the exit to be observed so ExitCode can be read.
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        }

        Exception? outputFault = null;
        try
        {
            await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            outputFault = ex;
        }

        ProcessOutputLine[] lines;
        lock (output)
        {
            lines = output.ToArray();
        }

        return new ProcessResult(process.ExitCode, cancelled, lines, timedOut, outputFault);
    }

    private static async Task PumpAsync(StreamReader reader, OutputChannel channel, Action<OutputChannel, string> take)
    {
        while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            take(channel, line);
        }
    }

    private static void Kill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // Already gone.
        }
        catch (Win32Exception)
        {
            // Gone between the check and the kill, or not ours to kill.
        }
    }

    /// <summary>A progress line: a JSON object carrying integer "current" and "total".</summary>
    internal static ProgressUpdate? TryReadProgress(string line)
    {
        var trimmed = line.AsSpan().Trim();
        if (trimmed.Length < 2 || trimmed[0] != '{' || trimmed[^1] != '}')
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.TryGetProperty("current", out var current) && current.ValueKind == JsonValueKind.Number
                && root.TryGetProperty("total", out var total) && total.ValueKind == JsonValueKind.Number
                && current.TryGetInt32(out var currentValue) && total.TryGetInt32(out var totalValue))
            {
                var path = root.TryGetProperty("path", out var pathElement) && pathElement.ValueKind == JsonValueKind.String
                    ? pathElement.GetString() ?? string.Empty
                    : string.Empty;
                return new ProgressUpdate(currentValue, totalValue, path);
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }
}
