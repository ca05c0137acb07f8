/*
 * The effort ledger: an ordered list of named stages of one piece of work. Advance marks the stages
 * before an index done and the one at it active; Complete marks them all done; Stop marks the
 * active one stopped; Clear sets every stage back to waiting and ends the working state.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Motion;

namespace DradeDor.Navigation;

/// <summary>Where one stage of the ledger stands.</summary>
public enum EffortRowState
{
    Waiting,
    Active,
    Done,
    Stopped,
}

/// <summary>One named stage of the ledger.</summary>
public sealed partial class EffortRow : ObservableObject
{
    public EffortRow(string title, EffortRowState state = EffortRowState.Waiting)
    {
        _title = title;
        _state = state;
    }

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActive), nameof(IsDone), nameof(IsStopped))]
    private EffortRowState _state;

    /// <summary>When the stage became active; null while it is not.</summary>
    [ObservableProperty]
    private DateTimeOffset? _since;

    public bool IsActive => State == EffortRowState.Active;

    public bool IsDone => State == EffortRowState.Done;

    public bool IsStopped => State == EffortRowState.Stopped;
}

/// <summary>The stages of one piece of work, with the one going now.</summary>
public sealed partial class EffortLedgerViewModel : ObservableObject, IDisposable
{
    private readonly TimeProvider _clock;

    public EffortLedgerViewModel(TimeProvider? clock = null, IMotionSettings? motion = null)
    {
        _clock = clock ?? TimeProvider.System;
        ReducedMotion = motion?.ReducedMotion ?? false;
    }

    /// <summary>Whether reduced motion is on; resolved once.</summary>
    public bool ReducedMotion { get; }

    /// <summary>The stages, in order.</summary>
    public ObservableCollection<EffortRow> Rows { get; } = [];

    /// <summary>The stage going now, or null.</summary>
    public EffortRow? Active => Rows.FirstOrDefault(row => row.IsActive);

    /// <summary>True while a stage is going.</summary>
    public bool IsWorking => Active is not null;

    /// <summary>When the whole piece of work began; null when not known.</summary>
    [ObservableProperty]
    private DateTimeOffset? _startedAt;

    /// <summary>How far the active stage has come, 0 to 100; null when not measured.</summary>
    [ObservableProperty]
    private double? _percent;

    /// <summary>Shows only the active stage, for narrow places.</summary>
    [ObservableProperty]
    private bool _compact;

    /// <summary>Replaces the stages with new waiting ones named by <paramref name="titles"/>.</summary>
    public void Show(IReadOnlyList<string> titles)
    {
        ArgumentNullException.ThrowIfNull(titles);
        Reset(titles.Select(title => new EffortRow(title)).ToArray());
    }

    /// <summary>Replaces the stages with <paramref name="rows"/>.</summary>
    public void Reset(IReadOnlyList<EffortRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        Rows.Clear();
        foreach (var row in rows)
        {
            Rows.Add(row);
        }
        Percent = null;
        Changed();
    }

    /// <summary>
    /// Marks the stages before <paramref name="index"/> done and the one at it active since
    /// <paramref name="since"/> (now when null); the ones after wait.
    /// </summary>
    public void Advance(int index, DateTimeOffset? since)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Rows.Count);
        for (var i = 0; i < Rows.Count; i++)
        {
            var row = Rows[i];
            if (i < index)
            {
                row.State = EffortRowState.Done;
                row.Since = null;
            }
            else if (i == index)
            {
                if (!row.IsActive)
                {
                    row.Since = since ?? _clock.GetUtcNow();
                }
                row.State = EffortRowState.Active;
            }
            else
            {
                row.State = EffortRowState.Waiting;
                row.Since = null;
            }
        }
        Percent = null;
        Changed();
    }

    /// <summary>Marks every stage done.</summary>
    public void Complete() => SetAll(EffortRowState.Done);

    /// <summary>Marks the active stage stopped.</summary>
    public void Stop()
    {
        if (Active is { } active)
        {
            active.State = EffortRowState.Stopped;
            active.Since = null;
        }
        Changed();
    }

    /// <summary>Sets every stage back to waiting.</summary>
    public void Clear()
    {
        SetAll(EffortRowState.Waiting);
        Percent = null;
    }

    public void Dispose() => Clear();

    private void SetAll(EffortRowState state)
    {
        foreach (var row in Rows)
        {
            row.State = state;
            row.Since = null;
        }
        Changed();
    }

    private void Changed()
    {
        OnPropertyChanged(nameof(Active));
        OnPropertyChanged(nameof(IsWorking));
    }
}
