/*
 * The settings one worker process is started with: the pipe it serves, the lock it holds and how
 * long it may sit idle before it retires.
 */
namespace Calletec.Worker.Hosting;

public sealed class WorkerHostOptions
{
    /// <summary>The named pipe the worker serves its job API on.</summary>
    public required string PipeName { get; init; }

    /// <summary>The lock file whose holder is the one worker of this data root.</summary>
    public required string LockPath { get; init; }

    /// <summary>How long the worker stays with no client and no unfinished job before it retires.</summary>
    public TimeSpan IdleGrace { get; init; } = TimeSpan.FromMinutes(5);
}
