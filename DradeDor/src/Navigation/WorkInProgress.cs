/*
 * The register of work going on in this window. Each piece of work is tracked with its kind, its
 * effort ledger, the tab it belongs to, how to stop it, and a name; an item counts as going while
 * its ledger is working. The close ask, the work shell and the settings read it.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Navigation;

/// <summary>What kind of work an item is.</summary>
public enum WorkKind
{
    /// <summary>A training run.</summary>
    Run,
    /// <summary>A render.</summary>
    Render,
    /// <summary>Upkeep inside the app: installs, repairs, settings changes.</summary>
    Maintenance,
    /// <summary>Setting the app up.</summary>
    Setup,
    /// <summary>Work reported from elsewhere that no screen here follows.</summary>
    Detached,
}

/// <summary>Rules over <see cref="WorkKind"/>.</summary>
public static class WorkKinds
{
    /// <summary>Training and renders run in the worker process and carry on without the window.</summary>
    public static bool RunsInTheWorker(WorkKind kind) => kind is WorkKind.Run or WorkKind.Render;
}

/// <summary>One tracked piece of work.</summary>
public sealed record WorkInProgressItem(
    WorkKind Kind,
    EffortLedgerViewModel Ledger,
    string? Place = null,
    Action? Stop = null,
    string? Name = null)
{
    /// <summary>True for an item that only reports work no screen here follows.</summary>
    public bool IsReport => Kind == WorkKind.Detached;
}

/// <summary>The register of work going on in this window.</summary>
public interface IWorkInProgress : INotifyPropertyChanged
{
    /// <summary>The items whose ledger is working, in the order they were tracked.</summary>
    IReadOnlyList<WorkInProgressItem> Working { get; }

    /// <summary>The training run going, or null.</summary>
    WorkInProgressItem? Run { get; }

    /// <summary>True while a training run is going.</summary>
    bool IsRunInProgress { get; }

    /// <summary>Tracks a piece of work until the returned handle is disposed.</summary>
    IDisposable Track(WorkKind kind, EffortLedgerViewModel ledger, string? place = null, Action? stop = null, string? name = null);
}

/// <summary>The <see cref="IWorkInProgress"/> of the window.</summary>
public sealed class WorkInProgress : ObservableObject, IWorkInProgress
{
    private readonly Lock _gate = new();
    private readonly List<WorkInProgressItem> _tracked = [];

    public IReadOnlyList<WorkInProgressItem> Working
    {
        get
        {
            lock (_gate)
            {
                return _tracked.Where(item => item.Ledger.IsWorking).ToArray();
            }
        }
    }

    public WorkInProgressItem? Run => Working.FirstOrDefault(item => item.Kind == WorkKind.Run);

    public bool IsRunInProgress => Run is not null;

    public IDisposable Track(WorkKind kind, EffortLedgerViewModel ledger, string? place = null, Action? stop = null, string? name = null)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        var item = new WorkInProgressItem(kind, ledger, place, stop, name);
        lock (_gate)
        {
            _tracked.Add(item);
        }
        ledger.PropertyChanged += OnLedgerChanged;
        Changed();
        return new Tracking(this, item);
    }

    private void Untrack(WorkInProgressItem item)
    {
        bool removed;
        lock (_gate)
        {
            removed = _tracked.Remove(item);
        }
        if (removed)
        {
            item.Ledger.PropertyChanged -= OnLedgerChanged;
            Changed();
        }
    }

    private void OnLedgerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null or nameof(EffortLedgerViewModel.IsWorking))
        {
            Changed();
        }
    }

    private void Changed()
    {
        OnPropertyChanged(nameof(Working));
        OnPropertyChanged(nameof(Run));
        OnPropertyChanged(nameof(IsRunInProgress));
    }

    private sealed class Tracking(WorkInProgress owner, WorkInProgressItem item) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner.Untrack(item);
            }
        }
    }
}
