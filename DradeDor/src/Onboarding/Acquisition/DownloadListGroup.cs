/*
 * Filters the model's shared collection of download rows through a predicate into this group's own
 * Rows, and computes the caption, tooltip, bar, percentage, byte figure and state flags from those
 * rows each time they are read. The constructor subscribes to the collection and runs Follow once.
 * After that, a collection change rebuilds Rows and re-subscribes to exactly its rows, and a
 * change to a relevant row property re-raises every derived reading. When a dispatcher is given
 * and a change arrives off its thread, the work is posted to it, with one flag per kind of work so
 * at most one post of each is pending. Dispose must be called to drop the subscriptions.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Navigation;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>
/// One group on the download list. It takes the model's whole collection of rows and keeps
/// the ones its predicate accepts. It follows that collection until it is disposed. A row is
/// the model's own view model, not a copy. The caption, bar, percentage and byte figure
/// summarise the rows of this group only.
/// </summary>
public sealed partial class DownloadListGroup : ObservableObject, IDisposable
{
    private readonly ObservableCollection<IDownloadListRow> _all;
    /// <summary>
    /// When given, Follow reads the rows from this instead of _all, while _all still supplies the
    /// change events.
    /// </summary>
    private readonly Func<IReadOnlyList<IDownloadListRow>>? _snapshot;
    private readonly Func<IDownloadListRow, bool> _holds;
    private readonly DradeDor.Navigation.IUiDispatcher? _dispatcher;
    /// <summary>
    /// Reference equality makes each distinct row instance get exactly one subscription and one
    /// unsubscription, even if rows compare equal.
    /// </summary>
    private readonly HashSet<IDownloadListRow> _watched = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// IsFailed as of the last Announce, so only a change from not failed to failed opens the
    /// group.
    /// </summary>
    private bool _wasFailed;
    // Follow() mutates Rows, and collection or row changes can arrive off the UI thread. When
    // there is a dispatcher and we are not on it, the work is posted to it, at most once at a time.
    private int _followPosted;
    /// <summary>
    /// The same one-pending-post guard as _followPosted, for Announce posts caused by row changes.
    /// </summary>
    private int _announcePosted;
    /// <summary>
    /// Set by Dispose, so a Follow already posted to the dispatcher does nothing afterwards.
    /// </summary>
    private volatile bool _disposed;

    internal DownloadListGroup(string id, string name, string whatItIs, ObservableCollection<IDownloadListRow> all, Func<IDownloadListRow, bool> holds, DradeDor.Navigation.IUiDispatcher? dispatcher = null, Func<IReadOnlyList<IDownloadListRow>>? snapshot = null)
    {
        _dispatcher = dispatcher;
        _snapshot = snapshot;
        Id = id;
        Name = name;
        WhatItIs = whatItIs;
        _all = all;
        _holds = holds;
        // Subscribing before the first Follow means a change made after that read still leads to
        // another Follow.
        _all.CollectionChanged += OnAllChanged;
        Follow();
    }

    public string Id { get; }
    public string Name { get; }
    public string WhatItIs { get; }

    /// The rows this group holds, in the order the model's collection has them.
    public ObservableCollection<IDownloadListRow> Rows { get; } = [];

    /// Absent while the group holds no rows.
    public bool IsShown => Rows.Count > 0;
    /// <summary>
    /// A failure in any row, even one on the rented machine, turns IsLive off while local rows are
    /// still running.
    /// </summary>
    public bool IsLive => !IsFailed && Here().Any(row => row.IsLive);
    /// <summary>
    /// The length test matters because TrueForAll is true for an empty array, so a group whose rows
    /// all load on the rented machine is never IsHere.
    /// </summary>
    public bool IsHere => Here() is { Length: > 0 } lines && Array.TrueForAll(lines, row => row.IsHere);
    public bool IsFailed => Rows.Any(row => row.IsFailed);

    /// Rows to fetch locally that are neither running, done nor failed.
    public bool IsWaiting => Here().Length > 0 && !IsLive && !IsHere && !IsFailed;

    /// The sentence over the rows. A failure wins outright. Otherwise it says how many are here
    /// and, while something runs, how long is left. It is null once everything is here.
    public string? Caption
    {
        get
        {
            // Checks run in a fixed order: failure, then no local rows, then all here, then the
            // count. For example, 3 local rows with 1 here and one live gives "1 of 3 here", plus
            // the time left when an estimate exists.
            int failed = Rows.Count(row => row.IsFailed);
            if (failed > 0) return InstallProgress.PartsNeedYou(failed);
            IDownloadListRow[] here = Here();
            // Rows that exist but all load on the rented machine get the fixed sentence, while an
            // empty group gets null.
            if (here.Length == 0) return Rows.Count > 0 ? "Loads on the rented GPU, not here" : null;
            if (Array.TrueForAll(here, row => row.IsHere)) return null;
            int done = here.Count(row => row.IsHere);
            // The invariant culture keeps the digits of the count the same whatever the user's
            // locale.
            string line = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{done} of {here.Length} here");
            if (here.Any(row => row.IsLive))
            {
                double? left = TimeLeft(here);
                string said = HonestDuration.Describe(left);
                return said is null
                    ? line
                    : $"{line}, {said} left";
            }
            // With nothing live, a single paused local row replaces the count with "Paused".
            return here.Any(row => row.State == DownloadRowState.Paused) ? "Paused" : line;
        }
    }
    public bool CaptionIsError => IsFailed;

    /// The group's tooltip: the caption, if any, followed by what the group is.
    public SetupTip Tip
    {
        get
        {
            var said = new List<string>();
            // The caption gains a full stop so it reads as a sentence before WhatItIs.
            if (Caption is { } s) said.Add($"{s}.");
            said.Add(WhatItIs);
            return new SetupTip(Name, said, null);
        }
    }

    /// The byte percentage the bar shows, clamped to [0, 100], or 0 while no file has a known size.
    public double Percent
    {
        get
        {
            (long Done, long Total) bytes = Bytes();
            // For example, 30 of 120 bytes gives 25.
            return bytes.Total <= 0 ? 0 : Math.Clamp(100.0 * bytes.Done / bytes.Total, 0, 100);
        }
    }

    /// Whether the group shows a bar: not once everything is here or something failed, and only
    /// while a locally fetched row shows a bar or is live.
    public bool ShowsBar => !IsHere && !IsFailed && Here().Any(row => row.ShowsBar || row.IsLive);

    /// The byte figure beside the bar: the total once everything is here or nothing has arrived,
    /// otherwise done of total; empty while no size is known.
    public string? Figure
    {
        get
        {
            (long Done, long Total) bytes = Bytes();
            // No known size gives an empty string rather than null.
            if (bytes.Total <= 0) return string.Empty;
            // For example, 0 of 500 bytes shows only the total, and 200 of 500 shows the pair.
            return IsHere || bytes.Done <= 0 ? ByteSize.Describe(bytes.Total) : ByteSize.DescribePair(bytes.Done, bytes.Total);
        }
    }

    /// Bytes done and total over the files of the locally fetched rows. A file of unknown size,
    /// or one on the rented machine, adds nothing to either.
    private (long Done, long Total) Bytes()
    {
        long done = 0;
        long total = 0;
        foreach (DownloadArtifactRow line in Here().SelectMany(row => row.Files))
        {
            long size = line.Artifact.ExpectedLength;
            // Files with a missing or non-positive expected length are left out of both sums, so
            // the percentage covers only files of known size.
            if (size <= 0 || line.State == DownloadRowState.OnTheRentedMachine) continue;
            total += size;
            // A complete file counts its full size whatever BytesDone says, and an incomplete one
            // is clamped to [0, size], so no file can add more than its size.
            done += line.IsComplete ? size : Math.Clamp(line.BytesDone, 0, size);
        }
        return (done, total);
    }

    /// The longest estimate in seconds among the files downloading now, or null while none has one.
    private static double? TimeLeft(IDownloadListRow[] here)
    {
        double? best = null;
        foreach (DownloadArtifactRow download in here.SelectMany(row => row.Files))
        {
            if (download.State == DownloadRowState.Downloading && download.EtaSeconds is { } seconds)
            {
                // The maximum, not the sum, is kept: estimates of 40 and 90 seconds give 90.
                // Because the seed is 0, negative estimates give 0.
                best = Math.Max(best ?? 0, seconds);
            }
        }
        return best;
    }

    /// <summary>
    /// The toolkit generates ToggleCommand from this method for the view to bind.
    /// </summary>
    [RelayCommand]
    private void Toggle() => IsOpen = !IsOpen;

    /// <summary>
    /// Stops following the model's collection and the rows it watched.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _all.CollectionChanged -= OnAllChanged;
        foreach (IDownloadListRow row in _watched) row.PropertyChanged -= OnRowChanged;
        _watched.Clear();
    }

    /// The rows fetched to this machine, leaving out those that load on the rented machine.
    private IDownloadListRow[] Here() => Rows.Where(row => row.State != DownloadRowState.OnTheRentedMachine).ToArray();

    /// Keep Rows holding the model's rows that the predicate accepts, in the model's order, and
    /// watch exactly those rows. Rows is only rebuilt when its contents actually differ.
    private void Follow()
    {
        // Where keeps the source order, which is the order Rows must match.
        IDownloadListRow[] wanted = (_snapshot?.Invoke() ?? _all).Where(_holds).ToArray();
        // Rebuilding only on a real difference spares a bound list a clear and refill on every
        // collection event, including events that concern only other groups.
        if (!Rows.SequenceEqual(wanted, ReferenceEqualityComparer.Instance))
        {
            Rows.Clear();
            foreach (IDownloadListRow row in wanted) Rows.Add(row);
        }
        // ToArray copies the rows to drop first, because _watched is changed inside the loop.
        foreach (IDownloadListRow row in _watched.Where(row => !wanted.Contains(row, ReferenceEqualityComparer.Instance)).ToArray())
        {
            row.PropertyChanged -= OnRowChanged;
            _watched.Remove(row);
        }
        foreach (IDownloadListRow row in wanted)
        {
            // HashSet.Add is false for a row already watched, so no row gets a second handler.
            if (_watched.Add(row)) row.PropertyChanged += OnRowChanged;
        }
        // Announce runs even when Rows did not change, because the flags also depend on the state
        // of the rows.
        Announce();
    }

    private void OnAllChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        IUiDispatcher? dispatcher = _dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Exchange returns the old flag, so only the caller that turns it from 0 to 1 posts.
            // The posted work clears the flag before it calls Follow, so a change made while
            // Follow runs posts again rather than being lost.
            if (Interlocked.Exchange(ref _followPosted, 1) == 0)
            {
                dispatcher.Post(() =>
                {
                    Volatile.Write(ref _followPosted, 0);
                    if (!_disposed) Follow();
                });
            }
            return;
        }
        Follow();
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes to properties outside Sources, and changes with a null name, are ignored.
        if (e.PropertyName is null || !Sources.Contains(e.PropertyName)) return;
        IUiDispatcher? dispatcher = _dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            if (Interlocked.Exchange(ref _announcePosted, 1) == 0)
            {
                dispatcher.Post(() =>
                {
                    Volatile.Write(ref _announcePosted, 0);
                    Announce();
                });
            }
            return;
        }
        Announce();
    }

    // Re-raises every derived reading by name.
    private void Announce()
    {
        bool failed = IsFailed;
        // Opens the group the moment it turns failed, once: reopening after somebody closed it
        // would undo their own click.
        if (failed && !_wasFailed) IsOpen = true;
        _wasFailed = failed;
        // The cached event arguments are raised on every Announce, whether or not a value changed.
        foreach (PropertyChangedEventArgs reading in Readings) OnPropertyChanged(reading);
    }

    /// <summary>
    /// The toolkit generates the public IsOpen property, which raises its own change notice.
    /// </summary>
    [ObservableProperty]
    private bool _isOpen;

    /// <summary>
    /// These strings must match the property names above, because a reading left out or misspelled
    /// here is never re-raised.
    /// </summary>
    private static readonly PropertyChangedEventArgs[] Readings =
        new[] { "Caption", "CaptionIsError", "Tip", "Percent", "ShowsBar", "Figure", "IsLive", "IsHere", "IsFailed", "IsWaiting", "IsShown" }
            .Select(name => new PropertyChangedEventArgs(name)).ToArray();

    /// The row properties whose change can change what the group shows.
    private static readonly HashSet<string> Sources = new(StringComparer.Ordinal)
    {
        nameof(IDownloadListRow.State), nameof(IDownloadListRow.Percent),
        nameof(IDownloadListRow.IsComplete), nameof(IDownloadListRow.IsLive), nameof(IDownloadListRow.IsHere), nameof(IDownloadListRow.IsFailed),
        nameof(IDownloadListRow.IsWaiting), nameof(IDownloadListRow.ShowsBar),
        nameof(IDownloadListRow.BytesDone), nameof(IDownloadListRow.EtaText),
    };
}
