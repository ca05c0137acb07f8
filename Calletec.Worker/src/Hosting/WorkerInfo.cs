/*
 * What a running worker advertises beside its lock: its process id, pipe, executable and start
 * time. The lock file itself is held exclusively, so the advertisement sits in a file next to it
 * and is written and read as camelCase, indented JSON (WorkerJsonContext).
 */
using System.Text.Json;
using Calletec.Worker.Serialization;

namespace Calletec.Worker.Hosting;

public sealed record WorkerInfo
{
    public int Pid { get; init; }

    public string PipeName { get; init; } = string.Empty;

    public string ExecutablePath { get; init; } = string.Empty;

    public DateTimeOffset StartedUtc { get; init; }

    /// <summary>The advertisement file beside a worker lock.</summary>
    public static string PathFor(string lockPath) => lockPath + ".json";

    /// <summary>This process's own advertisement for a pipe.</summary>
    public static WorkerInfo ForCurrentProcess(string pipeName)
    {
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        return new WorkerInfo
        {
            Pid = Environment.ProcessId,
            PipeName = pipeName,
            ExecutablePath = Environment.ProcessPath ?? string.Empty,
            StartedUtc = new DateTimeOffset(self.StartTime.ToUniversalTime(), TimeSpan.Zero),
        };
    }

    public static void Write(string lockPath, WorkerInfo info)
    {
        var path = PathFor(lockPath);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(info, WorkerJsonContext.Default.WorkerInfo));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>The advertisement beside the lock, or null when there is none or it cannot be read.</summary>
    public static WorkerInfo? TryRead(string lockPath)
    {
        try
        {
            var path = PathFor(lockPath);
            return File.Exists(path)
                ? JsonSerializer.Deserialize(File.ReadAllText(path), WorkerJsonContext.Default.WorkerInfo)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
