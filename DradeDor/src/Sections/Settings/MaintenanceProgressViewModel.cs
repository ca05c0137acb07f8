/*
 * Holds the state that the shared maintenance card binds to and turns progress reports into it.
 * Apply matches a runtime-repair or model-fetch record and derives everything the card shows from
 * the reported values. It clamps the percent, decides whether the bar is done or indeterminate,
 * formats the percentage text and filters out a status line that claims completion too early. Both
 * kinds of report go through the same derivation. Only a repair report clears the elapsed text,
 * and only Reset clears everything at once.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Sections.Settings;

/// <summary>
/// What the shared card shows for a single runtime repair: its heading, the artifact it is fetching, how far through, and
/// how long remains. The model carries the sentence itself.
/// </summary>
/// <param name="Title">The heading above the progress bar.</param>
/// <param name="StatusText">The artifact and its progress, stated without restating the title.</param>
/// <param name="Percent">Progress from zero to 100.</param>
/// <param name="SizeText">
/// Bytes fetched as a share of the whole, e.g. "7.8 MB of 2.8 GB". Null when there is no download figure to state.
/// </param>
/// <param name="EtaText">The estimated time remaining, or null while too little has moved to make one worth stating.</param>
public sealed record RuntimeRepairLive(
    string Title,
    string StatusText,
    double Percent,
    string? SizeText = null,
    string? EtaText = null) : MaintenanceLiveProgress;

/// <summary>
/// What a model fetch reports: its heading, the bytes fetched against the bytes to fetch, what is moving now, the time
/// remaining, and the share of the download that has moved.
/// </summary>
public sealed record ModelFetchLive(
    string Title,
    string SizeText,
    string StatusText,
    string? EtaText,
    double Percent) : MaintenanceLiveProgress;

/// <summary>
/// The reporting shape the Extensions screen renders into its shared maintenance card.
/// </summary>
public sealed class MaintenanceProgressViewModel : ObservableObject
{
    /// <summary>
    /// Each field is written through SetProperty, which raises a change notification only when the
    /// value actually differs.
    /// </summary>
    private bool _isVisible;
    private string? _title;
    private string? _sizeText;
    private string? _statusText;
    private string? _etaText;
    private string? _elapsedText;
    private double _percent;
    private bool _showBar;
    private bool _isIndeterminate;
    private string? _fraction;

    /// <summary>True while a runtime repair or model fetch has reported progress.</summary>
    public bool IsVisible { get => _isVisible; private set => SetProperty(ref _isVisible, value); }

    /// <summary>The heading above the bar.</summary>
    public string? Title { get => _title; private set => SetProperty(ref _title, value); }

    /// <summary>
    /// Bytes fetched against bytes to fetch, as a shared maintenance card reads it.
    /// </summary>
    public string? SizeText { get => _sizeText; private set => SetProperty(ref _sizeText, value); }

    /// <summary>What the bar is measuring right now.</summary>
    public string? StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

    /// <summary>Time remaining at the current rate, as a shared maintenance card reads it.</summary>
    public string? EtaText { get => _etaText; private set => SetProperty(ref _etaText, value); }

    /// <summary>
    /// The operation's own elapsed time, set by whoever reports it.
    /// </summary>
    public string? ElapsedText { get => _elapsedText; internal set => SetProperty(ref _elapsedText, value); }

    /// <summary>Progress from zero to 100; meaningful only while <see cref="ShowBar"/> is true.</summary>
    public double Percent { get => _percent; private set => SetProperty(ref _percent, value); }

    /// <summary>Whether the bar is drawn at all — hidden once the operation is finished.</summary>
    public bool ShowBar { get => _showBar; private set => SetProperty(ref _showBar, value); }

    /// <summary>True while nothing has moved yet and so there is no fraction to show.</summary>
    public bool IsIndeterminate { get => _isIndeterminate; private set => SetProperty(ref _isIndeterminate, value); }

    /// <summary>
    /// Progress as its own text, <c>0%</c> to <c>100%</c>, rendered in the bar's two-colour technique.
    /// </summary>
    public string? Fraction { get => _fraction; private set => SetProperty(ref _fraction, value); }

    /// <summary>
    /// Takes a progress report from a runtime repair or a model fetch and updates what the card shows.
    /// </summary>
    public void Apply(MaintenanceLiveProgress update)
    {
        // Any other MaintenanceLiveProgress subtype matches neither arm and leaves the card
        // exactly as it was.
        switch (update)
        {
            case RuntimeRepairLive repair:
            {
                IsVisible = true;
                Title = repair.Title;
                SizeText = repair.SizeText;
                // The value is clamped before the done check. A report of 103.2 becomes 100, so
                // the bar hides and Fraction becomes null.
                Percent = Math.Clamp(repair.Percent, 0, 100);
                bool done = Percent >= 100;

                // while bytes are on the wire the movement is proof the process is alive, so the bar is indeterminate only
                // when nothing has moved and the status carries no byte figure.
                bool indeterminate = !done && Percent <= 0 && !HasByteProgress(repair.StatusText);
                // For example, at Percent 0 a status of "0 B of 2.8 GB" contains " of ", so the
                // bar is determinate and Fraction reads "0%". A status of "Starting" gives the
                // marquee instead.
                IsIndeterminate = indeterminate;
                ShowBar = !done;

                // the status loses a "ready" close while the bar is not yet full so it does not say two things at once.
                StatusText = AgreeingStatus(repair.StatusText, Percent);
                EtaText = repair.EtaText;
                // The percentage is formatted as a whole number in the invariant culture, so 42.6
                // shows as "43%". Fraction is null whenever the bar is hidden or indeterminate.
                Fraction = ShowBar && !IsIndeterminate ? string.Create(CultureInfo.InvariantCulture, $"{Percent:0}%") : null;

                // The elapsed text clears once the repair finishes or an ETA takes over. Otherwise
                // it keeps whatever the reporter last set.
                if (done || EtaText is not null)
                {
                    ElapsedText = null;
                }

                break;
            }

            case ModelFetchLive fetch:
            {
                IsVisible = true;
                Title = fetch.Title;
                SizeText = fetch.SizeText;
                Percent = Math.Clamp(fetch.Percent, 0, 100);
                bool done = Percent >= 100;

                // while bytes are on the wire the run is not indeterminate: movement is proof the process is alive. A run
                // still showing no bytes at all keeps the marquee.
                bool indeterminate = !done && Percent <= 0 && !HasByteProgress(fetch.StatusText);
                IsIndeterminate = indeterminate;
                ShowBar = !done;
                // Unlike the repair arm, a fetch report never touches ElapsedText.
                StatusText = AgreeingStatus(fetch.StatusText, Percent);
                EtaText = fetch.EtaText;
                Fraction = ShowBar && !IsIndeterminate ? string.Create(CultureInfo.InvariantCulture, $"{Percent:0}%") : null;
                break;
            }
        }
    }

    /// <summary>Returns the card to what a finished or cancelled operation leaves on screen.</summary>
    public void Reset()
    {
        // Reset is the only path that hides the card; Apply always sets IsVisible to true.
        IsVisible = false;
        Title = null;
        SizeText = null;
        StatusText = null;
        EtaText = null;
        ElapsedText = null;
        Percent = 0;
        ShowBar = false;
        IsIndeterminate = false;
        Fraction = null;
    }

    /// <summary>
    /// The status line never contradicts the bar above it: while the bar is not yet full, a status that already says
    /// "ready" or "complete" is dropped rather than shown beside an unfinished bar.
    /// </summary>
    private static string? AgreeingStatus(string? status, double percent)
    {
        // A null status passes through unchanged, and at 100 any status is kept, including
        // "ready".
        if (status is null || percent >= 100)
        {
            return status;
        }

        // The match is a case-insensitive substring test, so "Download complete" at 99.5 is
        // replaced by null.
        return status.Contains("ready", StringComparison.OrdinalIgnoreCase)
            || status.Contains("complete", StringComparison.OrdinalIgnoreCase)
                ? null
                : status;
    }

    /// <summary>
    /// Whether a status line carries the "transferred of total" byte shape both the runtime repair and the model fetch
    /// produce while bytes are on the wire — a string, not a type, so the VM stays out of Core's resource tree.
    /// </summary>
    private static bool HasByteProgress(string? status) =>
        !string.IsNullOrWhiteSpace(status) && status.Contains(" of ", StringComparison.Ordinal);
}
