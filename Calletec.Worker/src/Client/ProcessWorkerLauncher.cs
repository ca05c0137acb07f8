/*
 * Launches a worker by starting this same executable as `worker --pipe P --lock L`, with the
 * worker's telemetry service name in its environment. Under `dotnet <app>.dll` the app's own
 * assembly path goes first, so the child runs the same program.
 */
using System.Diagnostics;

namespace Calletec.Worker.Client;

public sealed class ProcessWorkerLauncher : IWorkerLauncher
{
    public const string Verb = "worker";
    public const string TelemetryServiceVariable = "CALLETEC_TELEMETRY_SERVICE";
    public const string WorkerTelemetryService = "calletec.worker";

    private readonly string _executable;
    private readonly IReadOnlyList<string> _leadingArguments;

    public ProcessWorkerLauncher(string executable, IReadOnlyList<string>? leadingArguments = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executable);
        _executable = executable;
        _leadingArguments = leadingArguments ?? [];
    }

    /// <summary>A launcher for this process's own program; null when its path can't be known.</summary>
    public static ProcessWorkerLauncher? ForCurrentProcess()
    {
        var path = Environment.ProcessPath;
        if (string.IsNullOrEmpty(path))
            return null;

        // A host such as `dotnet` runs the app from its entry assembly.
        var name = Path.GetFileNameWithoutExtension(path);
        if (string.Equals(name, "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            var entry = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            return string.IsNullOrEmpty(entry) ? null : new ProcessWorkerLauncher(path, [entry]);
        }

        return new ProcessWorkerLauncher(path);
    }

    /// <summary>The start info the launch uses.</summary>
    public ProcessStartInfo StartInfoFor(string pipeName, string lockPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        ArgumentException.ThrowIfNullOrWhiteSpace(lockPath);
        var info = new ProcessStartInfo(_executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        foreach (var argument in _leadingArguments)
            info.ArgumentList.Add(argument);
        info.ArgumentList.Add(Verb);
        info.ArgumentList.Add("--pipe");
        info.ArgumentList.Add(pipeName);
        info.ArgumentList.Add("--lock");
        info.ArgumentList.Add(lockPath);
        info.Environment[TelemetryServiceVariable] = WorkerTelemetryService;
        return info;
    }

    public Task LaunchAsync(string pipeName, string lockPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var process = Process.Start(StartInfoFor(pipeName, lockPath))
            ?? throw new InvalidOperationException($"The worker could not be started from '{_executable}'.");
        return Task.CompletedTask;
    }
}
