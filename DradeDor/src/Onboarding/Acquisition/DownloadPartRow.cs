/*
 * Combines several downloadable file rows into one list row, which reads its state, caption, tip,
 * progress and byte figures from those files and starts or pauses them together. The constructor
 * subscribes to each file's property changes and to its start and pause commands'
 * CanExecuteChanged. When a file changes a watched property, every derived reading is raised again
 * at once and both row commands re-query. State is the hub: most readings call it and branch on
 * it, while Bytes feeds both Percent and Figure. Detach must be called to drop the subscriptions
 * when the row is discarded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>
/// The row that stands for a <i>part</i> of a split set. It has several files behind it, and its
/// state, progress and commands all come from those files.
/// </summary>
public sealed class DownloadPartRow : ObservableObject, IDownloadListRow
{
    /// <summary>
    /// These are raised together whenever a watched file property changes, because every reading is
    /// computed on demand from the files. A reading added to the row but left out of this list
    /// would not refresh in the view. The event args are built once and reused for every
    /// notification.
    /// </summary>
    private static readonly PropertyChangedEventArgs[] Readings = new[]
    {
        "State", "IsComplete", "Caption", "CaptionIsError", "Tip", "Percent", "ShowsBar", "Figure",
        "ShowsFigure", "IsLive", "IsHere", "IsFailed", "IsWaiting", "ShowsFetchAgain", "ShowsResume",
        "CanPauseNow", "IsStarting", "TakesTheAccent", "StartNowLabel",
    }.Select(name => new PropertyChangedEventArgs(name)).ToArray();

    /// <summary>The file properties whose changes refresh this row's readings.</summary>
    private static readonly System.Collections.Generic.HashSet<string> Sources =
        new(StringComparer.Ordinal) { "State", "BytesDone", "StatusText", "EtaText", "IsStarting", "TakesTheAccent", "Caption", "Tip" };

    /// <summary>
    /// This is a private copy made by ToArray, so later changes to the caller's list do not change
    /// which files the row reads or listens to.
    /// </summary>
    private readonly DownloadArtifactRow[] _files;
    /// <summary>
    /// The lead is the file whose id equals the part's id, or the first file when none does. For id
    /// "b" and files "a" and "b" it is the second file; for id "x" it is the first. Its artifact
    /// supplies the part's name and description.
    /// </summary>
    private readonly DownloadArtifactRow _lead;
    /// <summary>
    /// This is asked afresh each time the note for marked-picture files is built, so its answer may
    /// change while the row lives; null means not known.
    /// </summary>
    private readonly Func<bool?> _marksPictures;

    /// <summary>
    /// These commands re-query CanExecute only when NotifyCanExecuteChanged is called, which the
    /// two change handlers below do.
    /// </summary>
    private readonly RelayCommand _start;
    private readonly RelayCommand _pause;

    internal DownloadPartRow(string id, IReadOnlyList<DownloadArtifactRow> files, Func<bool?>? marksPictures = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentNullException.ThrowIfNull(files);

        if (files.Count < 2)
            // One file is not a part of a set: it is the set, and its own row, and a second row for
            // it would say the same thing twice.
            throw new ArgumentException("A part of one file is that file's own row.", nameof(files));

        Id = id;
        _files = files.ToArray();
        _lead = Array.Find(_files, file => string.Equals(file.Id, id, StringComparison.Ordinal)) ?? _files[0];
        _marksPictures = marksPictures ?? NotKnown;
        Name = SetupPartNames.ForPart(id, _lead.Artifact);

        _start = new RelayCommand(StartFiles, CanStartFiles);
        _pause = new RelayCommand(PauseFiles, CanPauseFiles);

        // Listening to the file commands as well as to property changes lets the row's buttons
        // update when a file's command changes without any watched property changing.
        foreach (var file in _files)
        {
            file.PropertyChanged += OnFileChanged;

            if (file.StartNowCommand is { } start)
                start.CanExecuteChanged += OnFileCommandChanged;
            if (file.PauseNowCommand is { } pause)
                pause.CanExecuteChanged += OnFileCommandChanged;
        }
    }

    /// <summary>The part's own id.</summary>
    public string Id { get; }

    /// <summary>Which part this is.</summary>
    public string Name { get; }

    /// <summary>The files this row stands for.</summary>
    public IReadOnlyList<DownloadArtifactRow> Files => _files;

    /// <summary>The account of where this part is, taken from its files.</summary>
    /// <remarks>
    /// A file that needs the person's attention wins over one that is still going; after that
    /// come downloading, paused, and then what is on this machine.
    /// </remarks>
    public DownloadRowState State
    {
        get
        {
            // Precedence, traced: files in Failed, Downloading and Done give Failed; Downloading
            // and Paused give Downloading; Paused and Done give Paused. A file needing attention
            // lends its own state, and NeedingTheOwner lists Failed files first, so Failed wins
            // over Blocked.
            if (NeedingTheOwner() is [var asked, ..])
                return asked.State;
            if (Array.Exists(_files, file => file.State == DownloadRowState.Downloading))
                return DownloadRowState.Downloading;
            if (Array.Exists(_files, file => file.State == DownloadRowState.Paused))
                return DownloadRowState.Paused;

            // Files kept on the rented machine are left out of the remaining checks; when every
            // file is such a file, the whole part is reported as living there.
            var here = Here();
            if (here.Length == 0)
                return DownloadRowState.OnTheRentedMachine;

            // The part is complete only when every local file is complete. It is Vendored only if
            // all of them are Vendored, so a single downloaded file among vendored ones makes the
            // part Done.
            if (Array.TrueForAll(here, file => file.IsComplete))
                return Array.TrueForAll(here, file => file.State == DownloadRowState.Vendored)
                    ? DownloadRowState.Vendored
                    : DownloadRowState.Done;

            // Here the local files are neither all complete nor active. The result is Checking if
            // any file, rented ones included, is checking, and Pending otherwise.
            return Array.Exists(_files, file => file.State == DownloadRowState.Checking)
                ? DownloadRowState.Checking
                : DownloadRowState.Pending;
        }
    }

    /// <summary>Whether the set is all here.</summary>
    public bool IsComplete
    {
        get
        {
            var state = State;
            return state is DownloadRowState.Done or DownloadRowState.Vendored;
        }
    }

    /// <summary>What the row says about itself.</summary>
    public string? Caption
    {
        get
        {
            // Done shows no caption, and Vendored and OnTheRentedMachine have fixed text. Every
            // other state borrows the caption of the file that Speaker picks, which can be null.
            var state = State;
            if (state is DownloadRowState.Done)
                return null;
            if (state is DownloadRowState.Vendored)
                return "Included with Calletec";
            if (state is DownloadRowState.OnTheRentedMachine)
                return "Loads on the rented GPU, not here";

            return Speaker(state)?.Caption;
        }
    }

    /// <summary>Whether that caption is the one that should be red.</summary>
    public bool CaptionIsError
    {
        get
        {
            var state = State;
            return state is DownloadRowState.Failed or DownloadRowState.VendoredMissing;
        }
    }

    /// <summary>The tip the ⓘ next to its name leads with.</summary>
    public SetupTip Tip
    {
        get
        {
            var state = State;
            var lines = new System.Collections.Generic.List<string>();

            // Named lines come from every file needing attention in a problem state, or from every
            // file sharing the state while downloading or paused, and from no file otherwise.
            var asked = state is DownloadRowState.Failed or DownloadRowState.Blocked or DownloadRowState.VendoredMissing
                ? NeedingTheOwner()
                : state is DownloadRowState.Downloading or DownloadRowState.Paused
                    ? Array.FindAll(_files, file => file.State == state)
                    : [];

            foreach (var file in asked)
            {
                // Each line is led by its file's name, so two failed files give two separate lines
                // that can be told apart.
                if (file.TipStatusLine is { } asks)
                    lines.Add($"{file.Name}: {asks}");
            }

            // With no named file, the first file sharing the part's state lends its status line
            // without a prefix; if no file shares it, nothing is added here.
            if (asked.Length == 0)
            {
                if (Array.Find(_files, file => file.State == state)?.TipStatusLine is { } says)
                    lines.Add(says);
            }

            // The part's description is skipped when an identical line is already present, for
            // example when a file's status line says the same thing.
            if (SetupPartNames.WhatThePartDoes(Id, _lead.Artifact) is { Length: > 0 } what
                && !lines.Contains(what, StringComparer.Ordinal))
                lines.Add(what);

            if (BackgroundNote is { } aside)
                lines.Add(aside);

            // This fallback keeps the tip from ever having an empty body.
            if (lines.Count == 0)
                lines.Add($"{Name}.");

            return new SetupTip(Name, lines, null);
        }
    }

    /// <summary>How much of the set is here, as a percentage of the bytes of its sized files.</summary>
    public double Percent
    {
        get
        {
            var (done, total) = Bytes();
            // Worked case: two sized local files of 600 and 400 bytes, the first complete and the
            // second 100 bytes in, give 700 of 1000, so 70. With no sized local file the total is
            // 0, and the result stays 0 instead of dividing by zero.
            return total > 0 ? Math.Clamp(100d * done / total, 0, 100) : 0;
        }
    }

    /// <summary>
    /// Whether the row is drawn as a bar: not while it has stopped on a problem or lives elsewhere,
    /// and only while something still to fetch can be downloaded here.
    /// </summary>
    public bool ShowsBar => State is not (DownloadRowState.Failed or DownloadRowState.Blocked or DownloadRowState.VendoredMissing or DownloadRowState.OnTheRentedMachine)
        && !IsComplete && Array.Exists(Here(), file => file.IsDownloadable);

    /// <summary>The line of figures under the name.</summary>
    public string? Figure
    {
        get
        {
            var state = State;
            // A part on the rented machine gets an empty string, not null.
            if (state is DownloadRowState.OnTheRentedMachine)
                return string.Empty;

            var (done, total) = Bytes();
            // When no local file has a listed size, Describe is given null rather than a zero
            // size.
            if (total <= 0)
                return ByteSize.Describe(null);

            // While it is going, or paused with something kept, it says how far; otherwise the size.
            return state == DownloadRowState.Downloading || (state == DownloadRowState.Paused && done > 0)
                ? ByteSize.DescribePair(done, total)
                : ByteSize.Describe(total);
        }
    }

    /// <summary>Whether the figure is said.</summary>
    public bool ShowsFigure => State != DownloadRowState.OnTheRentedMachine && !ShowsFetchAgain;

    /// <summary>Going now.</summary>
    public bool IsLive => State == DownloadRowState.Downloading;

    /// <summary>On this machine now.</summary>
    public bool IsHere => IsComplete;

    /// <summary>Whether it stopped with something the person can retry.</summary>
    public bool IsFailed => State is DownloadRowState.Failed or DownloadRowState.Blocked or DownloadRowState.VendoredMissing;

    /// <summary>Nothing under way.</summary>
    public bool IsWaiting => State != DownloadRowState.OnTheRentedMachine && !IsLive && !IsHere && !IsFailed;

    /// <summary>One file needs another go.</summary>
    public bool ShowsFetchAgain => Array.Exists(_files, file => file.ShowsFetchAgain);

    /// <summary>Stopped with progress worth resuming.</summary>
    public bool ShowsResume => State == DownloadRowState.Paused && Array.Exists(_files, file => file.ShowsResume);

    /// <summary>One file is under way.</summary>
    public bool CanPauseNow => State == DownloadRowState.Downloading && Array.Exists(_files, file => file.CanPauseNow);

    /// <summary>Whether any of its files is starting.</summary>
    public bool IsStarting => Array.Exists(_files, file => file.IsStarting);

    /// <summary>Whether any of its files takes the accent.</summary>
    public bool TakesTheAccent => Array.Exists(_files, file => file.TakesTheAccent);

    /// <summary>What the button says, as a file would say it in the same state.</summary>
    public string? StartNowLabel => DownloadArtifactRow.StartNowLabelFor(State);

    /// <summary>Start whatever of it can now be started.</summary>
    public IRelayCommand StartNowCommand => _start;

    /// <summary>Pause every file that can be paused.</summary>
    public IRelayCommand PauseNowCommand => _pause;

    /// <summary>The note about where the part's files are fetched, if any is said of them.</summary>
    internal string? BackgroundNote
    {
        get
        {
            // There is no note once the part is here or when it lives on the rented machine.
            if (IsComplete || State == DownloadRowState.OnTheRentedMachine)
                return null;

            // Files that are only for marked pictures get that note, and only when they are
            // staged in the background; other parts keep what their files say.
            if (Array.TrueForAll(_files, file => SetupPartNames.IsOnlyForMarkedPictures(file.Artifact)))
            {
                // The note appears only if at least one file is staged in the background, and it
                // is passed the possibly unknown answer about marking pictures.
                return Array.Exists(_files, file => file.Artifact.StagedInBackground)
                    ? SetupPartNames.MarkedPicturesNote(_marksPictures(), true)
                    : null;
            }

            // Other parts take the first non-null note among their files, in list order.
            return _files.Select(file => file.BackgroundNote).FirstOrDefault(note => note is not null);
        }
    }

    // --- What speaks for it ---

    private static bool? NotKnown() => null;

    /// <summary>The files that are fetched to this machine.</summary>
    private DownloadArtifactRow[] Here() => Array.FindAll(_files, file => file.State != DownloadRowState.OnTheRentedMachine);

    // --- Lifecycle ---

    internal void Detach()
    {
        // This removes exactly the handlers the constructor added, through the same command
        // properties. Until it runs, the files' events keep references to this row.
        foreach (var file in _files)
        {
            file.PropertyChanged -= OnFileChanged;

            if (file.StartNowCommand is { } start)
                start.CanExecuteChanged -= OnFileCommandChanged;
            if (file.PauseNowCommand is { } pause)
                pause.CanExecuteChanged -= OnFileCommandChanged;
        }
    }

    // --- What needs doing, and the answers it gets ---

    // The files that need the person's attention, one entry per file.
    private DownloadArtifactRow[] NeedingTheOwner()
    {
        // Each file appears at most once, because the two filters exclude each other: the first
        // takes Failed files, and the second takes other IsFailed files.
        var refused = new System.Collections.Generic.List<DownloadArtifactRow>();

        // Failed files first, ahead of the ones that stopped for another reason.
        refused.AddRange(_files.Where(file => file.State == DownloadRowState.Failed));
        refused.AddRange(_files.Where(file => file.IsFailed && file.State != DownloadRowState.Failed));

        return refused.ToArray();
    }

    /// <summary>
    /// Picks the file whose caption the row shows. A problem state can only come from a file
    /// needing attention, so the list indexed here is not empty. Other states take the first file
    /// in that state, else the first local file not yet complete, and give null when there is
    /// neither.
    /// </summary>
    private DownloadArtifactRow? Speaker(DownloadRowState state) => state switch
    {
        DownloadRowState.Failed or DownloadRowState.Blocked or DownloadRowState.VendoredMissing => NeedingTheOwner()[0],

        // A file that is reconnecting speaks ahead of the others that are downloading.
        DownloadRowState.Downloading => Array.Find(_files, file => file.State == state && file.IsReconnecting)
            ?? Array.Find(_files, file => file.State == state),

        _ => Array.Find(_files, file => file.State == state)
            ?? Array.Find(_files, file => !file.IsComplete && file.State != DownloadRowState.OnTheRentedMachine),
    };

    // --- What the bar is a fraction of ---

    /// <summary>
    /// The bytes here and the bytes expected, over the files fetched to this machine whose size is
    /// listed.
    /// </summary>
    private (long done, long total) Bytes()
    {
        long done = 0, total = 0;

        foreach (var file in Here())
        {
            // A file whose listed length is missing or not positive is skipped, so it neither
            // raises the total nor counts as done.
            var size = file.Artifact.ExpectedLength;
            if (size <= 0)
                continue;

            total += size;
            // A complete file counts its full listed size. A partial file counts BytesDone clamped
            // to 0..size, so 900 reported against a size of 800 counts as 800.
            done += file.IsComplete ? size : Math.Clamp(file.BytesDone, 0, size);
        }

        return (done, total);
    }

    // --- Starting and pausing: every file that allows it ---

    private void StartFiles()
    {
        foreach (var file in _files)
        {
            // A file is started only when it allows a start and its command agrees, so files
            // already running or finished are left alone.
            if (file.CanStartNow && file.StartNowCommand is { } start && start.CanExecute(null))
                start.Execute(null);
        }
    }

    /// <summary>
    /// The command is enabled while at least one file passes the same test that StartFiles applies.
    /// </summary>
    private bool CanStartFiles() => Array.Exists(_files,
        file => file.CanStartNow && (file.StartNowCommand as ICommand)?.CanExecute(null) == true);

    private void PauseFiles()
    {
        foreach (var file in _files)
        {
            // Pausing relies on each file's command alone; there is no separate per-file flag as
            // there is for starting.
            if (file.PauseNowCommand is { } pause && pause.CanExecute(null))
                pause.Execute(null);
        }
    }

    private bool CanPauseFiles() => Array.Exists(_files,
        file => (file.PauseNowCommand as ICommand)?.CanExecute(null) == true);

    // --- The file changes that refresh the row ---

    private void OnFileChanged(object? sender, PropertyChangedEventArgs e)
    {
        var name = e.PropertyName;
        // Only the listed file properties trigger a refresh; a null property name is ignored here.
        if (name is null || !Sources.Contains(name))
            return;

        // Every reading is raised on any watched change instead of working out which readings
        // depend on it. Both commands re-query as well, because their conditions read the same
        // file state.
        foreach (var reading in Readings)
            OnPropertyChanged(reading);
        _start.NotifyCanExecuteChanged();
        _pause.NotifyCanExecuteChanged();
    }

    private void OnFileCommandChanged(object? sender, EventArgs e)
    {
        // Either row command may depend on any file's command, so both re-query.
        _start.NotifyCanExecuteChanged();
        _pause.NotifyCanExecuteChanged();
    }
}
