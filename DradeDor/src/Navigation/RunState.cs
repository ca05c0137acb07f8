/*
 * Where the training run stands, as the shell sees it: nothing, starting, running, held by a
 * screen of this window, stopping, or left going from before with nothing here following it. The
 * run-in-flight service also lets a screen hold the run while it works with it, and answers the
 * questions that need the worker.
 */
using Calletec.Infrastructure.Jobs;

namespace DradeDor.Navigation;

/// <summary>Where the training run stands.</summary>
public enum RunPresence
{
    /// <summary>No run.</summary>
    None,
    /// <summary>A run is being started.</summary>
    Starting,
    /// <summary>A run is going.</summary>
    Running,
    /// <summary>A run holds the runtime for a screen of this window.</summary>
    Held,
    /// <summary>A run was asked to stop and has not yet.</summary>
    Stopping,
    /// <summary>A run left going before this window opened, which nothing here follows yet.</summary>
    LeftGoing,
}

/// <summary>The training run's standing, for screens that only read it.</summary>
public interface IRunState
{
    RunPresence Presence { get; }

    /// <summary>Raised when <see cref="Presence"/> changes.</summary>
    event EventHandler? Changed;

    /// <summary>Asks the worker and the job record whether a run is really going, and answers the presence learned.</summary>
    Task<RunPresence> ConfirmAsync();
}

/// <summary>The training run in flight.</summary>
public interface IRunInFlight : IRunState
{
    /// <summary>How many holds are out.</summary>
    int Holds { get; }

    /// <summary>Holds the run for the caller until the result is disposed.</summary>
    IDisposable Hold();

    /// <summary>True when the worker still has work.</summary>
    Task<bool> WorkerHoldsWorkAsync(CancellationToken cancellationToken);

    /// <summary>True when the job <paramref name="id"/> has ended.</summary>
    Task<bool> IsOverAsync(JobId id, CancellationToken cancellationToken);
}
