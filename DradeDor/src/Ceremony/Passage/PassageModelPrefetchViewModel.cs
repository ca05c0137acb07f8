/*
 * Holds what the Passage shows about the model copy being fetched: title, size, percent, status,
 * estimated time, a lead line and a download offer. There are three ways to fill it.
 * `SeedArtifact` and `SeedPartial` give first values from a descriptor. `Apply` copies a
 * downloader update. `BindRow` makes the fields follow a download row's property changes until the
 * row is unbound. Several computed flags derive from the state, and their change notices are
 * raised by hand wherever their inputs change. `Reset` unbinds and clears everything.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Onboarding.Acquisition;
using Calletec.Infrastructure.Models;

namespace DradeDor.Ceremony.Passage;

/// <summary>
/// The copy of the model being brought down for the app that is opening, as the
/// Passage shows it: its title, size, a bar, and one line about it.
/// </summary>
/// <remarks>
/// <para>
/// It renders a <see cref="TurboPrefetchUpdate"/> every time one is reported,
/// or follows a bound <see cref="DownloadArtifactRow"/>. It does not decide
/// anything; it only shows what it is told.
/// </para>
/// </remarks>
public sealed class PassageModelPrefetchViewModel : ObservableObject
{
    // The last update's state (see IsActive/IsReady/IsWaiting/IsVisible).
    private TurboPrefetchState _state;

    /// <summary>
    /// Always held in 0 to 100. `Apply` and `SeedPartial` clamp it, while a bound row's percent is
    /// copied as given.
    /// </summary>
    private double _percent;

    private string _title;

    private string _sizeText;

    private string _leadText;

    private string _statusText;

    private string _etaText;

    private bool _showsDownloadButton;

    /// <summary>
    /// Becomes true once a `Downloading` state is seen, from either an update or the row. It stays
    /// true until `Reset`. A later `Ready` state keeps the panel visible only when this is set.
    /// </summary>
    private bool _sawDownload;

    /// <summary>
    /// The row this is subscribed to, or null. At most one row is subscribed at a time.
    /// </summary>
    private DownloadArtifactRow _boundRow;

    /// <summary>Where this is in its own telling: waiting, downloading, done
    /// or failed.</summary>
    public TurboPrefetchState State
    {
        get => _state;
        private set
        {
            // `SetProperty` returns true only when the state really changes. Only then are the
            // flags computed from it announced.
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(IsVisible));
                OnPropertyChanged(nameof(IsActive));
                OnPropertyChanged(nameof(IsReady));
                OnPropertyChanged(nameof(IsWaiting));
                OnPropertyChanged(nameof(ShowBar));
            }
        }
    }

    /// <summary>The download's title. Empty until a source has been asked
    /// about.</summary>
    public string Title { get => _title; private set => SetProperty(ref _title, value); }

    /// <summary>Its size in words ("4.80 GB"), empty when not known yet.</summary>
    public string SizeText { get => _sizeText; private set => SetProperty(ref _sizeText, value); }

    /// <summary>A short line about it placed in the Passage beside the rest
    /// of what the line says; empty for no line.</summary>
    public string LeadText
    {
        get => _leadText;
        private set
        {
            // `HasLeadText` is computed from this field, so its change is raised here. `IsVisible`
            // is not raised here.
            if (SetProperty(ref _leadText, value))
            {
                OnPropertyChanged(nameof(HasLeadText));
            }
        }
    }

    /// <summary>Whether there is a line to place.</summary>
    public bool HasLeadText => !string.IsNullOrEmpty(_leadText);

    /// <summary>How far along the download is, 0 to 100; what the bar shows
    /// while one is underway.</summary>
    public double Percent { get => _percent; private set => SetProperty(ref _percent, value); }

    /// <summary>The line about the copy's current state, as the updater last
    /// said it.</summary>
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

    /// <summary>A rough estimate of the remaining transfer, taken from the bound
    /// row when there is one.</summary>
    public string EtaText { get => _etaText; private set => SetProperty(ref _etaText, value); }

    /// <summary>Whether the lead offers for the person to start the download
    /// (<see cref="DownloadArtifactRow.CanStartNow"/> when a row is bound).</summary>
    public bool ShowsDownloadButton { get => _showsDownloadButton; private set => SetProperty(ref _showsDownloadButton, value); }

    /// <summary>Whether there is anything to read at all: a line to be
    /// spoken, a copy with a title to show, or a download state worth
    /// showing.</summary>
    public bool IsVisible =>
        HasLeadText
        || !string.IsNullOrEmpty(_title)
        || _state switch
        {
            TurboPrefetchState.Idle or TurboPrefetchState.Checking => false,
            TurboPrefetchState.Ready => _sawDownload,
            _ => true,
        };

    /// <summary>Whether a copy is in the middle of being brought down.</summary>
    public bool IsActive => _state == TurboPrefetchState.Checking
        || _state == TurboPrefetchState.Downloading;

    /// <summary>Whether the copy is in place.</summary>
    public bool IsReady => _state == TurboPrefetchState.Ready;

    /// <summary>Whether the Passage is waiting for the copy.</summary>
    public bool IsWaiting => _state == TurboPrefetchState.Waiting
        || _state == TurboPrefetchState.Failed;

    /// <summary>Whether the percentage is shown: a download is underway, and
    /// only then.</summary>
    public bool ShowBar => _state == TurboPrefetchState.Downloading;

    /// <summary>Replaces the lead line in phases where the copy is not chosen
    /// yet. The caller owns the state/title via <see cref="SeedArtifact"/> or
    /// <see cref="Apply"/>; this does not duplicate those transitions.</summary>
    public void SetRenderSetupLead(string leadText, bool showsDownload)
    {
        LeadText = leadText;
        ShowsDownloadButton = showsDownload;
        // `IsVisible` depends on the lead text, but no setter raises it, so it is announced here.
        OnPropertyChanged(nameof(IsVisible));
    }

    /// <summary>Shows the title and size of a copy of the model before
    /// its first update arrives.</summary>
    public void SeedArtifact(ModelArtifactDescriptor artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        Title = artifact.Description;
        SizeText = ByteSize.Describe(artifact.ExpectedLength);
        // Setting `Title` alone does not raise `IsVisible`, which reads it, so it is announced
        // here.
        OnPropertyChanged(nameof(IsVisible));
    }

    /// <summary>
    /// Shows what a copy that is already part-way in is like: <paramref name="stagedBytes"/>
    /// is what is staged of it, and nothing is shown as there when either it or
    /// the copy's size is not positive.
    /// </summary>
    public void SeedPartial(ModelArtifactDescriptor artifact, long stagedBytes)
    {
        // Seeding first means the title and size show even when nothing is staged and the method
        // returns early.
        SeedArtifact(artifact);
        long? length = artifact.ExpectedLength;
        // An unknown (null) or non-positive size, or nothing staged, leaves `Percent` and `State`
        // as they were and only sets the status.
        if (length is not > 0 || stagedBytes <= 0)
        {
            StatusText = "Not on this machine yet.";
            return;
        }

        // For example, a size of 4,000,000,000 bytes with 1,000,000,000 staged gives 25, and the
        // status reports the remaining 3,000,000,000 bytes through `ByteSize.Describe`.
        Percent = Math.Clamp(100.0 * stagedBytes / length.Value, 0, 100);
        StatusText = stagedBytes >= length.Value
            ? "Ready."
            : string.Create(CultureInfo.InvariantCulture,
                $"About {ByteSize.Describe(Math.Max(length.Value - stagedBytes, 0))} is left to come.");
        // The state becomes `Waiting` even when the status reads "Ready.", because this method
        // never sets `Ready`.
        State = TurboPrefetchState.Waiting;
    }

    /// <summary>Routes the download row into the Passage panel so that the
    /// visible bar, percentage, status and ETA follow the row. Passing null
    /// unbinds.</summary>
    public void BindRow(DownloadArtifactRow row)
    {
        // The old row is detached first, so its later changes stop reaching this object. Rebinding
        // the same row leaves exactly one subscription.
        if (_boundRow is not null)
        {
            _boundRow.PropertyChanged -= OnBoundRowChanged;
        }

        _boundRow = row;
        if (_boundRow is not null)
        {
            _boundRow.PropertyChanged += OnBoundRowChanged;
            // Copies the row at once, so the panel does not wait for the row's next change.
            SyncFromRow(_boundRow);
        }
    }

    /// <summary>Shows one of the downloader's own updates: its state, its
    /// percentage, and what it says. <paramref name="artifact"/>, when given,
    /// is seeded first.</summary>
    public void Apply(TurboPrefetchUpdate update, ModelArtifactDescriptor artifact = null)
    {
        if (artifact is not null)
        {
            SeedArtifact(artifact);
        }

        // The flag is sticky across later updates, so a following `Ready` update keeps the panel
        // visible.
        if (update.State == TurboPrefetchState.Downloading)
        {
            _sawDownload = true;
        }

        State = update.State;
        Percent = Math.Clamp(update.Percent, 0, 100);
        StatusText = update.Message;
        // An update carries no estimate, so any estimate left over from a row is cleared.
        EtaText = null;
    }

    /// <summary>Forgets everything the previous moment has said, so nothing
    /// lingers to be shown.</summary>
    public void Reset()
    {
        // Unbinding first stops row events from refilling the fields while they are being cleared.
        BindRow(null);
        _sawDownload = false;
        LeadText = null;
        ShowsDownloadButton = false;
        Title = null;
        SizeText = null;
        Percent = 0;
        StatusText = null;
        EtaText = null;
        // The state is set last, and its setter announces the flags computed from it.
        State = TurboPrefetchState.Idle;
        // The lead text and title also feed `IsVisible`, and their setters do not raise it.
        OnPropertyChanged(nameof(IsVisible));
    }

    private void OnBoundRowChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The sender is ignored. Every change of any property copies the whole bound row again.
        SyncFromRow(_boundRow);
    }

    private void SyncFromRow(DownloadArtifactRow row)
    {
        Title = row.Title;
        SizeText = row.SizeText;
        Percent = row.Percent;
        StatusText = row.StatusText;
        EtaText = row.EtaText;
        ShowsDownloadButton = row.CanStartNow;
        // Row states with no mapping leave the current state unchanged. For example, `Vendored`
        // maps to `Ready`, and `Paused` maps to `Waiting`, the same as `Failed`.
        State = row.State switch
        {
            DownloadRowState.Checking => TurboPrefetchState.Checking,
            DownloadRowState.Downloading => TurboPrefetchState.Downloading,
            DownloadRowState.Done or DownloadRowState.Vendored => TurboPrefetchState.Ready,
            DownloadRowState.Pending or DownloadRowState.Paused or DownloadRowState.Failed => TurboPrefetchState.Waiting,
            DownloadRowState.Blocked or DownloadRowState.VendoredMissing or DownloadRowState.OnTheRentedMachine => TurboPrefetchState.Unavailable,
            _ => State,
        };
        if (row.State == DownloadRowState.Downloading)
        {
            _sawDownload = true;
        }

        // `IsVisible` also depends on the title and on `_sawDownload`, which do not raise it
        // themselves, so it is announced after every sync, together with `ShowBar`.
        OnPropertyChanged(nameof(IsVisible));
        OnPropertyChanged(nameof(ShowBar));
    }
}
