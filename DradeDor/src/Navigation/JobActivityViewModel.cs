/*
 * The activity line of one screen: what is going, how far it has come, and how it ended. A screen
 * opens it with Begin for work of its own, or feeds it a job's progress frames; Reset clears it.
 * Its effort ledger carries the one row the shell's activity area shows.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Motion;

namespace DradeDor.Navigation;

/// <summary>One screen's activity: busy, done or failed, with the figures of the work going.</summary>
public sealed partial class JobActivityViewModel : ObservableObject
{
    private readonly EffortRow _row = new(string.Empty);
    private int _generation;

    public JobActivityViewModel()
        : this(null, null)
    {
    }

    public JobActivityViewModel(TimeProvider? clock, IMotionSettings? motion = null)
    {
        Ledger = new EffortLedgerViewModel(clock, motion);
        Ledger.Reset([_row]);
    }

    /// <summary>The ledger the activity area shows while this is busy.</summary>
    public EffortLedgerViewModel Ledger { get; }

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isDone;

    [ObservableProperty]
    private bool _hasError;

    /// <summary>What the work says now; null when it says nothing.</summary>
    [ObservableProperty]
    private string? _message;

    /// <summary>How far the work has come, 0 to 100.</summary>
    [ObservableProperty]
    private double _percent;

    [ObservableProperty]
    private long _bytesTransferred;

    [ObservableProperty]
    private long _bytesTotal;

    /// <summary>Marks the screen busy with <paramref name="what"/> until the result is disposed.</summary>
    public IDisposable Begin(string what)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(what);
        var generation = ++_generation;
        IsBusy = true;
        IsDone = false;
        HasError = false;
        Message = what;
        Percent = 0;
        _row.Title = what;
        Ledger.Advance(0, null);
        return new Ending(this, generation);
    }

    /// <summary>Clears every figure; the screen is idle.</summary>
    public void Reset()
    {
        _generation++;
        IsBusy = false;
        IsDone = false;
        HasError = false;
        Message = null;
        Percent = 0;
        BytesTransferred = 0;
        BytesTotal = 0;
        Ledger.Clear();
    }

    private void End(int generation)
    {
        // A Begin or Reset since has taken the line over.
        if (generation != _generation)
        {
            return;
        }
        IsBusy = false;
        Ledger.Clear();
    }

    private sealed class Ending(JobActivityViewModel owner, int generation) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner.End(generation);
            }
        }
    }
}
