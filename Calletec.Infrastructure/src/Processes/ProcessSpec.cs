/*
 * Describes a launch: the executable, arguments, working directory and extra environment, plus
 * whether Python UTF-8 variables are injected (on by default), a callback given the started
 * Process, and an optional deadline.
 */
namespace Calletec.Infrastructure.Processes;

public sealed record ProcessSpec
{
    public required string FileName { get; init; }
    public IReadOnlyList<string> Arguments { get; init; } = [];
    public string? WorkingDirectory { get; init; }
    public IReadOnlyDictionary<string, string> Environment { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public bool InjectPythonUtf8 { get; init; } = true;

    public Action<System.Diagnostics.Process>? OnStarted { get; init; }

    // No deadline is imposed unless the caller names one.
    public TimeSpan? Deadline { get; init; }
}
