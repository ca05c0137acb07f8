/*
 * Holds one session's age questions before training starts. Rows are put up with Ask, shrunk with
 * Remove or Prune, and emptied with Clear, and each row's IsConfirmed changes are tracked by
 * digest. The derived properties (Heading, Body, StartLine, HoldsStart and the rest) are computed
 * on read and announced together after every change to the rows. IsChecking, Checked, WasStopped
 * and IsAttested feed them through generated notifications. An attestation covers only
 * under-the-line rows and is dropped whenever the row set is replaced or no such row remains.
 * Changed fires on every such change, so the owner can decide again whether training may start.
 */
namespace DradeDor.Sections.Consent;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;

/// <summary>The age questions a training's photographs put to its starter: the ones a checker read as
/// under the line, and, for a person shown so small Calletec read no face at all, the same question against
/// the whole photograph.</summary>
/// <remarks>This is a confirmation before training: Calletec pauses and asks once, before a person can be
/// trained on. The confirmation is per photograph, against its digest.
/// Stateful: the UI keeps one instance for a session and asks it Ask/Remove/Prune/Clear.</remarks>
public sealed partial class TrainingAgeQuestionViewModel : ObservableObject
{
    /// <summary>
    /// Digests of confirmed rows, updated only from row changes. Removing or clearing rows does not
    /// empty it, so a digest confirmed earlier stays in Confirmed.
    /// </summary>
    private readonly HashSet<string> _confirmed = new(StringComparer.Ordinal);

    /// <summary>The attestation behind training on a person the checker read as under 15.
    /// These literals ARE the record.</summary>
    public static string AttestationSentence =>
        "I confirm the person in these photographs is an adult, and I take responsibility for this.";

    public static string AttestationResponsibility =>
        "Calletec read the person in these photographs as under 15. If you go on, you, not Calletec, take "
        + "responsibility for training on them. Your attestation is recorded on this computer with the "
        + "photographs it covers.";

    /// <summary>
    /// Turning this on also resets Checked and WasStopped through OnIsCheckingChanged, and it
    /// enables the Stop command.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StartLine))]
    [NotifyPropertyChangedFor(nameof(HoldsStart))]
    [NotifyPropertyChangedFor(nameof(ShowsSurface))]
    private bool _isChecking;

    /// <summary>Progress through the check: photographs done out of the total. Null until the first
    /// progress arrives.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StartLine))]
    private (int Done, int Total)? _checked;

    /// <summary>
    /// Only shown by StartLine while no rows stand; a new check turns it off.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StartLine))]
    private bool _wasStopped;

    /// <summary>
    /// Set by the page's attestation and cleared by Ask, Clear, or when no under-the-line row
    /// remains.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAnswered))]
    [NotifyPropertyChangedFor(nameof(HoldsStart))]
    [NotifyPropertyChangedFor(nameof(StartLine))]
    private bool _isAttested;

    public event EventHandler? Changed;

    public ObservableCollection<TrainingAgeQuestionRow> Rows { get; } = [];

    /// <summary>Whether the page offers the attestation: while any row is under the line.</summary>
    public bool ShowsAttestation => Rows.Any(static row => row.IsUnderTheLine);

    /// <summary>Whether the page shows the question surface at all: while rows stand or a check is running.</summary>
    public bool ShowsSurface => Stands || IsChecking;

    private RelayCommand? _stopChecking;

    /// <summary>
    /// The command can run only while checking. It only raises StopRequested, and the owner does
    /// the actual stopping.
    /// </summary>
    public IRelayCommand StopCheckingCommand => _stopChecking ??= new RelayCommand(
        () => StopRequested?.Invoke(this, EventArgs.Empty), () => IsChecking);

    /// <summary>Raised when the starter presses Stop.</summary>
    public event EventHandler? StopRequested;

    /// <summary>Whether the attestation covers every given under-the-line photograph: false unless attested,
    /// and otherwise true only when each given digest is among the under-the-line rows.</summary>
    public bool CoversUnderTheLine(IEnumerable<string> underTheLineSha256)
    {
        ArgumentNullException.ThrowIfNull(underTheLineSha256);
        if (!IsAttested)
        {
            return false;
        }
        // For example, with under-the-line rows a and b: given {a} gives true, given {a, c} gives
        // false, and an empty input gives true once attested.
        var onPage = new HashSet<string>(Rows.Where(row => row.IsUnderTheLine).Select(row => row.Sha256),
            StringComparer.Ordinal);
        return underTheLineSha256.All(onPage.Contains);
    }

    /// <summary>The digests of the photographs the starter has confirmed.</summary>
    public IReadOnlySet<string> Confirmed => _confirmed;

    /// <summary>Whether any question stands.</summary>
    public bool Stands => Rows.Count > 0;

    /// <summary>Whether every row is confirmed, or is under the line and covered by the attestation.</summary>
    public bool IsAnswered => Rows.All(row => row.IsConfirmed || (row.IsUnderTheLine && IsAttested));

    /// <summary>Whether the page is holding training up: while checking, and while the verdict stands with
    /// the question still unanswered.</summary>
    public bool HoldsStart => IsChecking || (Stands && !IsAnswered);

    /// <summary>The rows the checker refused: not confirmable.</summary>
    private List<TrainingAgeQuestionRow> Refused => [.. Rows.Where(static row => row.IsRefused)];

    /// <summary>The rows awaiting the starter's confirmation.</summary>
    private List<TrainingAgeQuestionRow> Awaiting => [.. Rows.Where(static row => !row.IsRefused)];

    /// <summary>
    /// Awaiting rows take priority. With none, the wording is singular only when exactly one row
    /// was refused.
    /// </summary>
    public string Heading => Awaiting.Count > 0
        ? "Confirm the person pictured is over 18"
        : Refused.Count == 1 ? "Remove this photograph to start training" : "Remove these photographs to start training";

    /// <summary>
    /// Null when nothing awaits confirmation, which also hides the body through ShowsBody.
    /// </summary>
    public string? Body => Awaiting.Count switch
    {
        0 => null,
        1 => "Calletec could not tell from this photograph that the person pictured is over 18. "
            + "Tick the box only if you know they are, or remove the photograph from this set.",
        var count => ConsentCopy.AgeQuestionBodyMany(count),
    };

    public bool ShowsBody => Body is not null;

    /// <summary>The line standing above the photographs at any moment: the checking's progress, the stop,
    /// or the verdict the unanswered set turns on.</summary>
    public string? StartLine
    {
        get
        {
            // Progress during a check takes priority, then the stopped message, then the verdict
            // on rows still unanswered.
            if (IsChecking)
            {
                return Checked is { } count
                    ? ConsentCopy.AgeCheckingProgress(count.Done, count.Total)
                    : "Checking the age of the person pictured in each photograph.";
            }
            if (WasStopped && !Stands)
            {
                return "Age check stopped. Training did not start.";
            }
            // When attested, refused rows that are under the line count as covered. For example, 3
            // refused with 2 under the line and attested gives 1. With 2 awaiting and 1 confirmed,
            // undecided is 1, so the refused-and-awaiting line is shown with (1, 1).
            var reasoned = IsAttested ? Refused.Count(static row => !row.IsUnderTheLine) : Refused.Count;
            var undecided = Awaiting.Count(static row => !row.IsConfirmed);
            return reasoned == 0
                ? undecided == 0 ? null : ConsentCopy.AgeAwaitingLine(undecided)
                : undecided == 0
                    ? ConsentCopy.AgeRefusedLine(reasoned)
                    : ConsentCopy.AgeRefusedAndAwaitingLine(reasoned, undecided);
        }
    }

    /// <summary>Puts the given rows onto the surface, refused ones first; an attestation does not survive
    /// a new question set.</summary>
    public void Ask(IEnumerable<TrainingAgeQuestionRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Old rows are unhooked and the attestation is dropped before the new set goes up.
        DetachAll();
        // OrderBy is stable, so refused rows come first and each group keeps its given order.
        foreach (var row in rows.OrderBy(static row => row.IsRefused ? 0 : 1))
        {
            row.PropertyChanged += OnRowChanged;
            Rows.Add(row);
        }

        Announce();
    }

    public void Remove(TrainingAgeQuestionRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A row not on the surface is ignored, with no events raised.
        if (Rows.Remove(row))
        {
            row.PropertyChanged -= OnRowChanged;
            ForgetAnAttestationOverNothing();
            Announce();
        }
    }

    public void Prune(Func<TrainingAgeQuestionRow, bool> stillKept)
    {
        ArgumentNullException.ThrowIfNull(stillKept);
        // Snapshotted with ToArray, because removing from Rows while enumerating it would throw.
        var dropped = Rows.Where(row => !stillKept(row)).ToArray();
        foreach (var row in dropped)
        {
            Rows.Remove(row);
            row.PropertyChanged -= OnRowChanged;
        }

        if (dropped.Length > 0)
        {
            ForgetAnAttestationOverNothing();
            Announce();
        }
    }

    public void Clear()
    {
        // With no rows there is nothing to announce, so only the attestation is reset.
        if (Rows.Count == 0)
        {
            IsAttested = false;
            return;
        }

        DetachAll();
        Announce();
    }

    /// <summary>Once no row is under the line, the attestation covers nothing and is withdrawn.</summary>
    private void ForgetAnAttestationOverNothing()
    {
        if (!Rows.Any(static row => row.IsUnderTheLine))
        {
            IsAttested = false;
        }
    }

    private void DetachAll()
    {
        foreach (var row in Rows)
        {
            row.PropertyChanged -= OnRowChanged;
        }
        Rows.Clear();
        IsAttested = false;
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsConfirmed changes matter; any other row property change is ignored.
        if (sender is not TrainingAgeQuestionRow row || !string.Equals(e.PropertyName, nameof(row.IsConfirmed), StringComparison.Ordinal))
        {
            return;
        }

        if (row.IsConfirmed)
        {
            _confirmed.Add(row.Sha256);
        }
        else
        {
            _confirmed.Remove(row.Sha256);
        }

        Announce();
    }

    private void Announce()
    {
        // Every property derived from Rows is raised by hand, since these computed properties
        // raise nothing of their own when the collection changes.
        OnPropertyChanged(nameof(Stands));
        OnPropertyChanged(nameof(IsAnswered));
        OnPropertyChanged(nameof(HoldsStart));
        OnPropertyChanged(nameof(Heading));
        OnPropertyChanged(nameof(Body));
        OnPropertyChanged(nameof(ShowsBody));
        OnPropertyChanged(nameof(StartLine));
        OnPropertyChanged(nameof(ShowsAttestation));
        OnPropertyChanged(nameof(ShowsSurface));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    partial void OnIsCheckingChanged(bool value)
    {
        if (value)
        {
            // Starting a new check clears the previous progress and stop state, so StartLine shows
            // the generic checking text until progress arrives.
            Checked = null;
            WasStopped = false;
        }

        _stopChecking?.NotifyCanExecuteChanged();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    partial void OnIsAttestedChanged(bool value) => Changed?.Invoke(this, EventArgs.Empty);
}
