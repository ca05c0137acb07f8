/*
<<<<<<< HEAD
 * Where the training run stands for the whole window. IRunState is what screens read (presence and
 * a change event); IRunInFlight is the same service seen by those that hold a run while it goes
 * (Hold, Holds) or confirm a run left going by an earlier session (ConfirmAsync). The composition
 * registers one instance under both names. IRunAsked carries the owner's ask for a local run, with
 * the agreement and age-confirmed photographs it was asked under, to the flow that starts it.
 */
using Calletec.Infrastructure.Transport;
=======
 * Where the training run stands, as the shell sees it: nothing, starting, running, held by a
 * screen of this window, stopping, or left going from before with nothing here following it. The
 * run-in-flight service also lets a screen hold the run while it works with it, and answers the
 * questions that need the worker.
 */
using Calletec.Infrastructure.Jobs;
>>>>>>> part/start

namespace DradeDor.Navigation;

/// <summary>Where the training run stands.</summary>
public enum RunPresence
{
<<<<<<< HEAD
    /// <summary>No run here.</summary>
    None,
    /// <summary>A run is held in this window.</summary>
    Held,
    /// <summary>An earlier session left a run going in the worker.</summary>
    LeftGoing,
    /// <summary>A run is starting.</summary>
    Starting,
    /// <summary>A run is going.</summary>
    Running,
    /// <summary>A run is stopping.</summary>
    Stopping,
}

/// <summary>The run's presence, read by the screens that must wait on it.</summary>
public interface IRunState
{
    /// <summary>Where the run stands now.</summary>
    RunPresence Presence { get; }

    /// <summary>Raised whenever <see cref="Presence"/> may have changed.</summary>
    event EventHandler? Changed;
}

/// <summary>The run state as held by those that run: each hold keeps the run present.</summary>
public interface IRunInFlight : IRunState
{
    /// <summary>How many holds are open now.</summary>
    int Holds { get; }

    /// <summary>Holds the run present until the returned handle is disposed.</summary>
    IDisposable Hold();

    /// <summary>Asks again whether a run was left going and returns the presence then.</summary>
    Task<RunPresence> ConfirmAsync(CancellationToken cancellationToken = default);
}

/// <summary>The owner's ask for a local training run.</summary>
public interface IRunAsked
{
    /// <summary>True once a run has been asked for and not withdrawn.</summary>
    bool IsAsked { get; }

    /// <summary>The agreement the run was asked under; null when none was carried.</summary>
    TrainingAgreement? Agreement { get; }

    /// <summary>The photographs whose age the owner confirmed; null when none were.</summary>
    IReadOnlySet<string>? AgeConfirmedPhotographs { get; }

    /// <summary>Raised when a run is asked for or the ask is withdrawn.</summary>
    event EventHandler? Changed;

    /// <summary>Asks for a run.</summary>
    void Ask(TrainingAgreement? agreement, IReadOnlySet<string>? ageConfirmed);

    /// <summary>Withdraws the ask.</summary>
    void Withdraw();
}

/// <summary>The one ask for a run this window keeps.</summary>
public sealed class RunAsked : IRunAsked
{
    public bool IsAsked { get; private set; }

    public TrainingAgreement? Agreement { get; private set; }

    public IReadOnlySet<string>? AgeConfirmedPhotographs { get; private set; }

    public event EventHandler? Changed;

    public void Ask(TrainingAgreement? agreement, IReadOnlySet<string>? ageConfirmed)
    {
        IsAsked = true;
        Agreement = agreement;
        AgeConfirmedPhotographs = ageConfirmed;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Withdraw()
    {
        if (!IsAsked) return;
        IsAsked = false;
        Agreement = null;
        AgeConfirmedPhotographs = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Counts the holds on the run; with none, a run left going by an earlier session (as the probe
/// reports it) still counts as present.
/// </summary>
public sealed class RunInFlight : IRunInFlight
{
    private readonly Func<CancellationToken, Task<bool>>? _leftGoing;
    private readonly object _gate = new();
    private int _holds;
    private bool _wasLeftGoing;

    /// <param name="leftGoing">Answers whether the worker still runs a training an earlier session began.</param>
    public RunInFlight(Func<CancellationToken, Task<bool>>? leftGoing = null) => _leftGoing = leftGoing;

    public int Holds
    {
        get { lock (_gate) return _holds; }
    }

    public RunPresence Presence
    {
        get
        {
            lock (_gate)
                return _holds > 0 ? RunPresence.Held : _wasLeftGoing ? RunPresence.LeftGoing : RunPresence.None;
        }
    }

    public event EventHandler? Changed;

    public IDisposable Hold()
    {
        lock (_gate) _holds++;
        Changed?.Invoke(this, EventArgs.Empty);
        return new Handle(this);
    }

    public async Task<RunPresence> ConfirmAsync(CancellationToken cancellationToken = default)
    {
        var left = _leftGoing is not null && await _leftGoing(cancellationToken).ConfigureAwait(true);
        bool changed;
        lock (_gate)
        {
            changed = _wasLeftGoing != left;
            _wasLeftGoing = left;
        }
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
        return Presence;
    }

    private void Release()
    {
        lock (_gate) _holds--;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private sealed class Handle(RunInFlight owner) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) owner.Release();
        }
    }
=======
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
}

/// <summary>The training run in flight.</summary>
public interface IRunInFlight : IRunState
{
    /// <summary>How many holds are out.</summary>
    int Holds { get; }

    /// <summary>Holds the run for the caller until the result is disposed.</summary>
    IDisposable Hold();

    /// <summary>Asks the worker and the job record whether a run is really going, and answers the presence learned.</summary>
    Task<RunPresence> ConfirmAsync();

    /// <summary>True when the worker still has work.</summary>
    Task<bool> WorkerHoldsWorkAsync(CancellationToken cancellationToken);

    /// <summary>True when the job <paramref name="id"/> has ended.</summary>
    Task<bool> IsOverAsync(JobId id, CancellationToken cancellationToken);
>>>>>>> part/start
}
