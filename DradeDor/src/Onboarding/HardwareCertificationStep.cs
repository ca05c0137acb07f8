/*
 * Checks whether this computer can train a likeness and turns the result into a table of rows, a
 * headline and a card chooser for the setup wizard. Entering the step starts CertifyAsync, which
 * probes the hardware off the UI thread and marshals every change to observable state back through
 * the dispatcher. When MachineCanHostCuda is false, no probe runs and the step reports the
 * rented-card copy instead. The snapshot is kept in _certified, and the ranked Cards list drives
 * which card the GPU / VRAM row describes. A user's pick is saved through the selection store, and
 * the marked row is reset to the stored card when saving fails.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using DradeDor.Navigation;
using Calletec.Core.Hardware;
using Calletec.Core.Training;
using Calletec.Infrastructure.Hardware;
using DradeDor.Controls;
using DradeDor.Onboarding.Acquisition;
using Calletec.Infrastructure.Models;

using CommunityToolkit.Mvvm.ComponentModel;
namespace DradeDor.Onboarding;

/// <summary>
/// Runs the hardware probe, shows every row that matters with its status and its fix, and lets
/// the user pick which card trains when a machine has more than one capable card. On a machine
/// CUDA cannot reach, no probe runs and the step says that training and rendering run on a
/// rented card.
/// </summary>
public sealed class HardwareCertificationStep : ObservableObject, IWizardStep
{
    private readonly IHardwareProbe _probe;
    private readonly IGpuSelectionStore _selections;
    private readonly IUiDispatcher _dispatcher;
    private readonly INoticeBox? _notice;
    private readonly string _workPath;
    private readonly IBaseModelProfile _baseModel;
    private bool _isProbing;
    private bool _hasReport;
    private bool _showCardChooser;
    private GpuChoiceRowViewModel? _selectedCard;
    /// <summary>
    /// Holds the last applied probe snapshot; stays null before a probe and on a machine where
    /// MachineCanHostCuda is false, so readers such as UsableWorkDriveCount and ChosenGpu treat
    /// null as nothing known.
    /// </summary>
    private HardwareSnapshot? _certified;
    /// <summary>
    /// Set from the training tier alone, apart from Overall, so training can be gated while the
    /// overall verdict says something else.
    /// </summary>
    private bool _trainingRefused;
    private ResourceTier _overall = ResourceTier.Pass;

    public ObservableCollection<HardwareCheckRowViewModel> Rows { get; } = new();

    /// <summary>The probed cards, ranked — bound straight onto the list.</summary>
    public ObservableCollection<GpuChoiceRowViewModel> Cards { get; } = new();

    public string CardChooserLead { get; } =
        "More than one card here can train a likeness. Calletec will use the one marked, unless you choose otherwise.";

    public HardwareCertificationStep(
        IHardwareProbe probe,
        IGpuSelectionStore selections,
        IAppInstallLocation appLocation,
        IBaseModelProfile baseModel,
        IUiDispatcher dispatcher,
        bool? machineCanHostCuda = null,
        INoticeBox? notice = null)
    {
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(selections);
        ArgumentNullException.ThrowIfNull(appLocation);
        ArgumentNullException.ThrowIfNull(baseModel);
        ArgumentNullException.ThrowIfNull(dispatcher);
        _probe = probe;
        _selections = selections;
        _dispatcher = dispatcher;
        _notice = notice;
        _workPath = appLocation.AppDirectory;
        _baseModel = baseModel;
        // A caller may pass the flag in; null falls back to LocalGpuPlatform.CanHostCuda. It is
        // read once and fixed for the step's life, so every copy and branch agrees.
        MachineCanHostCuda = machineCanHostCuda ?? LocalGpuPlatform.CanHostCuda;
    }

    /// <summary>
    /// Whether this machine is one NVIDIA's CUDA reaches. When false, no probe runs and the copy
    /// describes training and rendering on a rented card instead of a pass/fail verdict.
    /// </summary>
    public bool MachineCanHostCuda { get; }

    public string Id => "HardwareCert";

    public string Title => "Your machine";

    public bool ShowCardChooser
    {
        get => _showCardChooser;
        private set
        {
            // ShowOnPreparing is computed from this flag, so its binding must be told when the
            // flag changes.
            if (SetProperty(ref _showCardChooser, value))
            {
                OnPropertyChanged(nameof(ShowOnPreparing));
            }
        }
    }

    /// <summary>The card the run will use — the recommendation until the user picks another.</summary>
    public GpuChoiceRowViewModel? SelectedCard
    {
        get => _selectedCard;
        private set => SetProperty(ref _selectedCard, value);
    }

    public string Lead => MachineCanHostCuda
        ? "Calletec looked over this computer. Training a likeness asks a great deal of a machine; here is what it found."
        : RentedGpuLead;

    public bool IsProbing
    {
        get => _isProbing;
        private set => SetProperty(ref _isProbing, value);
    }

    public bool HasReport
    {
        get => _hasReport;
        private set
        {
            if (SetProperty(ref _hasReport, value))
            {
                OnPropertyChanged(nameof(ShowOnPreparing));
            }
        }
    }

    /// <summary>
    /// False until a report exists. After that it is true on a rented-card machine, when the
    /// chooser shows, when the verdict is not Pass, or when more than one card was found. Example:
    /// one card, Pass, no chooser gives false.
    /// </summary>
    public bool ShowOnPreparing =>
        _hasReport && (!MachineCanHostCuda || _showCardChooser || _overall != ResourceTier.Pass || Cards.Count > 1);

    public ResourceTier Overall
    {
        get => _overall;
        private set
        {
            // Every property raised here is computed from _overall, so each must be notified or
            // its binding would keep the old tier.
            if (SetProperty(ref _overall, value))
            {
                OnPropertyChanged(nameof(Headline));
                OnPropertyChanged(nameof(Summary));
                OnPropertyChanged(nameof(IsPass));
                OnPropertyChanged(nameof(IsWarn));
                OnPropertyChanged(nameof(IsFail));
                OnPropertyChanged(nameof(TrainingGated));
                OnPropertyChanged(nameof(ShowOnPreparing));
            }
        }
    }

    public bool IsPass => _overall == ResourceTier.Pass;

    public bool IsWarn => _overall == ResourceTier.Warn;

    public bool IsFail => _overall == ResourceTier.Fail;

    public bool TrainingGated => _trainingRefused;

    /// <summary>
    /// Counts the drives that could hold the work: 0 before a probe, otherwise drives that allow
    /// work and have at least the admission size free. With no drive list, the single DiskFreeGb
    /// figure counts as one drive or none.
    /// </summary>
    public int UsableWorkDriveCount
    {
        get
        {
            if (_certified is null)
            {
                return 0;
            }
            // Read once before the count, so the footprint is worked out once rather than once per
            // drive.
            long admission = LocalAdmissionBytes;
            return _certified.Drives.Count > 0
                ? _certified.Drives.Count(drive => drive.CanKeepWork && FreeBytes(drive.FreeGb) >= admission)
                : FreeBytes(_certified.DiskFreeGb) >= admission ? 1 : 0;
        }
    }

    public bool HasMultipleUsableWorkDrives => UsableWorkDriveCount > 1;

    private long LocalAdmissionBytes
    {
        get
        {
            try
            {
                // Asks what a This-machine choice of the base model needs in free space, using the
                // same CUDA flag the step reports on.
                var lines = WhatThisChoiceBrings
                    .For(ModelRegistry.For(_baseModel), ComputeIntent.ThisMachine, MachineCanHostCuda)
                    .SpaceLines(false);
                return lines.MinimumFreeBytes;
            }
            catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
            {
                return AcquisitionFootprint.MinimumFreeBytes;
            }
        }
    }

    /// <summary>
    /// Binary gigabytes, truncated by the cast: 1.5 becomes 1,610,612,736 bytes.
    /// </summary>
    private static long FreeBytes(double freeGb) => (long)(freeGb * DiskSpace.BytesPerGb);

    /// <summary>
    /// What the probe read on this machine, or null before CertifyAsync has run.
    /// </summary>
    public HardwareSnapshot? Reading => _certified;

    /// <summary>The card the run is told to use — the same pick the card chooser holds.</summary>
    public GpuChoiceRowViewModel? CardInUse => ChosenCard;

    /// <summary>That card's own reading — its VRAM, its compute capability. Null when the probe
    /// found nothing.</summary>
    public GpuInfo? CardInUseReading => ChosenGpu();

    /// <summary>
    /// The base model the account is being certified for, and so the one whose floor this step
    /// probed against.
    /// </summary>
    public IBaseModelProfile BaseModel => _baseModel;

    public string Headline => !MachineCanHostCuda
        ? RentedGpuHeadline
        : _overall switch
        {
            ResourceTier.Pass => "This machine is ready to train a likeness.",
            ResourceTier.Warn => "This machine can train a likeness, within limits.",
            _ => "This machine cannot train a likeness as it stands.",
        };

    public string Summary => !MachineCanHostCuda
        ? RentedGpuSummary
        : _overall switch
        {
            ResourceTier.Pass => "This machine clears the bar for training. A drive marked below is simply one to avoid when choosing where your work is kept.",
            ResourceTier.Warn => "Training will run, just slower or tighter than ideal. The rows below say where.",
            _ => "You can still finish setting up Calletec. Choose Calletec Cloud to continue, or address the rows below before choosing This computer or Both.",
        };

    /// <summary>
    /// Passed to every card row as its callback in BuildCardChooser. It unmarks the other rows,
    /// marks the pick, tries to save it, and refreshes the GPU / VRAM row whether or not the save
    /// held.
    /// </summary>
    private void Choose(GpuChoiceRowViewModel chosen)
    {
        foreach (var card in Cards)
        {
            if (!ReferenceEquals(card, chosen))
            {
                card.IsSelected = false;
            }
        }

        SelectedCard = chosen;
        var selection = chosen.ToSelection();

        // A choice that did not land must not stand marked: put the marked card back to the one
        // the store holds, and say so in the user's language.
        if (!_selections.TrySetSelection(selection) || _selections.Selection != selection)
        {
            ShowTheCardOnDisk();
            _notice?.Show(Notice.DeadEnd("That did not go through", CardNotSavedRefusal));
        }

        // Runs after a failed save too, so the GPU row names whichever card ShowTheCardOnDisk left
        // marked.
        RefreshGpuIdentity();
    }

    /// <summary>Shown when the choice of card could not be saved.</summary>
    internal const string CardNotSavedRefusal =
        "Calletec could not save which graphics card to use, so the card shown is still the one in use. Allow it to write to its settings folder, then choose again.";

    /// <summary>
    /// Show the card the selection store now holds as the marked row, rather than whichever row the
    /// user had tried to mark. Clears the others first so the column has one pick, never two.
    /// </summary>
    private void ShowTheCardOnDisk()
    {
        // Through CardFor's fallbacks this can be a different card from the stored one when the
        // stored card is gone; it is null only when Cards is empty.
        var onDisk = CardFor(_selections.Selection);
        foreach (var card in Cards)
        {
            if (!ReferenceEquals(card, onDisk))
            {
                card.IsSelected = false;
            }
        }

        SelectedCard = onDisk;
        onDisk?.ShowAsSelected();
    }

    private void RefreshGpuIdentity()
    {
        // With no GPU / VRAM row, FirstOrDefault gives null and IndexOf returns -1, which the
        // check below turns into doing nothing.
        var index = Rows.IndexOf(Rows.FirstOrDefault(candidate => candidate.Check == "GPU / VRAM")!);
        if (index < 0)
        {
            return;
        }

        var chosen = ChosenGpu();
        // With a matching reading, the row is rebuilt from that card's own data, and the figure
        // shows that card's memory rather than the probe's first pick.
        if (chosen is not null)
        {
            var identified = PreflightReportBuilder.GpuRowForPresent(
                _baseModel,
                chosen);
            Rows[index] = new HardwareCheckRowViewModel(
                    identified,
                    Gigabytes(chosen.TotalMb),
                    ChosenDeviceName(),
                    OtherDevicesSummary());
            return;
        }

        // With no matching reading, the check, tier, detail, fix and figure stay, and only the
        // device name and the other-cards line follow the new pick.
        var row = Rows[index];
        Rows[index] = new HardwareCheckRowViewModel(
            new PreflightRow(row.Check, row.Tier, row.Detail, row.Fix),
            row.Figure,
            ChosenDeviceName(),
            OtherDevicesSummary());
    }

    /// <summary>
    /// The probe task last started by Enter; a later Enter replaces it, so awaiting it waits only
    /// for the newest probe.
    /// </summary>
    internal Task? CertifyTask { get; private set; }

    public void Initialize()
    {
        // A step does not enter on Initialize. Its probes wait for Enter.
    }

    /// <summary>
    /// Any entry other than going Back over a standing report starts a fresh probe. The task is
    /// stored, not awaited, so Enter returns at once.
    /// </summary>
    public void Enter(WizardDirection direction)
    {
        // Entered going Back with a report still standing: keep that report rather than probing again.
        if (direction == WizardDirection.Back && _hasReport)
        {
            return;
        }

        // A probe still running will fill the table itself; starting another would double its rows.
        if (CertifyTask is { IsCompleted: false })
        {
            return;
        }

        // GPU probing must not block the initial page render.
        CertifyTask = CertifyAsync();
    }

    public WizardValidation Validate() => WizardValidation.Valid;

    public LeaveVerdict Leave(WizardDirection direction) => LeaveVerdict.Allow;

    public bool ShouldSkip() => false;

    // All observable-state changes are marshalled onto the UI thread.
    internal async Task CertifyAsync()
    {
        // Clears the table before any probing. ConfigureAwait(false) means the code after each
        // await may run off the UI thread, which is why every later change to state goes through
        // RunOnUiThreadAsync too.
        await RunOnUiThreadAsync(BeginProbe).ConfigureAwait(false);

        if (!MachineCanHostCuda)
        {
            // Nothing on this machine can train. Skip the graphics probe and report the machine
            // as ready for the work it does host.
            await RunOnUiThreadAsync(FinishNonCudaReport).ConfigureAwait(false);
            return;
        }

        // The probe runs against the app's install directory as the work path.
        HardwareSnapshot snapshot = await _probe.ProbeAsync(_workPath).ConfigureAwait(false);
        // The report is built off the UI thread as well; only applying it touches bound state.
        PreflightReport report = PreflightReportBuilder.BuildHardware(_baseModel, snapshot);

        await RunOnUiThreadAsync(() =>
        {
            ApplyHardwareReport(snapshot, report);
        }).ConfigureAwait(false);
    }

    /// <summary>Not a degradation: the headline on a machine CUDA cannot reach.</summary>
    internal const string RentedGpuHeadline =
        "This Mac is ready. The graphics work runs on a card you rent.";

    internal const string RentedGpuSummary =
        "Importing your photographs, going through them, and looking over the pictures that come back all run here on this Mac. Training a likeness and rendering a scene need a graphics card that no Mac has, so Calletec rents one in your own account for as long as each job takes. Your photographs go to that rented machine, and to nothing Calletec operates.";

    internal const string RentedGpuSplit =
        "On this Mac: import, review, and the pictures you keep. On the rented card: training, and every render.";

    internal const string RentedGpuLead =
        "Calletec looked over this Mac. Training and rendering ask for a graphics card no Mac has, so those two stages run on a machine you rent.";

    /// <summary>
    /// Invariant culture keeps a '.' decimal point in every locale: 12288 MB becomes "12.0 GB".
    /// </summary>
    private static string Gigabytes(int megabytes) =>
        (megabytes / 1024d).ToString("F1", CultureInfo.InvariantCulture) + " GB";

    /// <summary>
    /// HasReport false hides ShowOnPreparing while probing, and clearing Rows stops a repeat probe
    /// from appending to the old table. Cards are left for the finishing step to reset.
    /// </summary>
    private void BeginProbe()
    {
        IsProbing = true;
        HasReport = false;
        Rows.Clear();
    }

    // Non-CUDA applies its own result inline so no future CUDA-specific selection or
    // re-render logic can accidentally run for this branch.
    private void FinishNonCudaReport()
    {
        // Resets every piece of card and probe state to empty, so UsableWorkDriveCount gives 0 and
        // the Pass tier pairs with the rented-card headline and summary.
        Cards.Clear();
        ShowCardChooser = false;
        SelectedCard = null;
        _certified = null;
        _trainingRefused = false;
        Overall = ResourceTier.Pass;
        HasReport = true;
        IsProbing = false;
    }

    private void ApplyHardwareReport(HardwareSnapshot snapshot, PreflightReport report)
    {
        // Must come first: BuildCardChooser and the row loop both resolve the chosen card's
        // reading through _certified.
        _certified = snapshot;
        // Cards are built before the rows so that ChosenCard already exists when the GPU / VRAM
        // row is named.
        BuildCardChooser(snapshot);
        foreach (var row in report.Rows)
        {
            var isGpuRow = row.Check == "GPU / VRAM";
            var present = isGpuRow ? ChosenGpu() : null;

            // Describe the card the run will use rather than the probe's own first pick.
            var named = present is null ? row : PreflightReportBuilder.GpuRowForPresent(
                _baseModel,
                present);
            Rows.Add(
                new HardwareCheckRowViewModel(
                    named,
                    FigureFor(row.Check, snapshot),
                    isGpuRow ? ChosenDeviceName() : null,
                    isGpuRow ? OtherDevicesSummary() : null));
        }

        // Training is gated by its own tier, while Overall may weigh more than the training rows.
        _trainingRefused = PreflightReportBuilder.TrainingTier(_baseModel, snapshot) == ResourceTier.Fail;
        Overall = PreflightReportBuilder.HardwareOverall(_baseModel, snapshot);
        // Raised by hand because Overall's setter raises nothing when the tier is the same as
        // before, yet _trainingRefused may have changed.
        OnPropertyChanged(nameof(TrainingGated));
        HasReport = true;
        IsProbing = false;
    }

    /// <summary>
    /// Posts the action to the dispatcher and hands back a task that completes when the action
    /// finishes, or that carries the action's exception to the awaiting caller.
    /// RunContinuationsAsynchronously keeps CertifyAsync's continuation from running inline inside
    /// the posted callback.
    /// </summary>
    private Task RunOnUiThreadAsync(Action action)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _dispatcher.Post(() =>
        {
            try
            {
                action();
                done.SetResult();
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        });
        return done.Task;
    }

    /// <summary>
    /// Cards keep the order GpuSuitability.Rank returns. When the chooser is not worth showing,
    /// SelectedCard stays null and ChosenCard falls back to the recommended card. When it is shown,
    /// the stored pick is restored, or CardFor's fallback is marked.
    /// </summary>
    private void BuildCardChooser(HardwareSnapshot snapshot)
    {
        Cards.Clear();

        var candidates = new List<GpuCandidate>();
        candidates.AddRange(
            from gpu in snapshot.Gpus
            select new GpuCandidate(gpu.Index, gpu.Name, gpu.TotalMb, gpu.FreeMb, gpu.ComputeCapability, gpu.DrivesADisplay));

        var ranked = GpuSuitability.Rank(candidates);
        foreach (var choice in ranked)
        {
            Cards.Add(
                new GpuChoiceRowViewModel(
                    choice,
                    Choose));
        }

        ShowCardChooser = GpuSuitability.WorthAsking(candidates);
        if (!ShowCardChooser)
        {
            SelectedCard = null;
            return;
        }

        var selection = CardFor(_selections.Selection);
        SelectedCard = selection;
        selection?.ShowAsSelected();
    }

    /// <summary>
    /// The saved selection's row — matched by index, name and memory, not by reference. Failing
    /// that, the card worth recommending, then any card that is usable, then whatever is first.
    /// </summary>
    private GpuChoiceRowViewModel? CardFor(GpuSelection? stored)
    {
        // A saved card must still match on index, exact name and memory and must still be
        // selectable; otherwise the choice falls through to the next candidate.
        var saved = Cards.FirstOrDefault(card =>
            stored is not null &&
            card.Index == stored.Index &&
            string.Equals(card.Name, stored.Name, StringComparison.Ordinal) &&
            card.TotalMb == stored.TotalMb &&
            card.Selectable);

        // Example: the stored card sits at index 1 but the name there now differs. The recommended
        // selectable row is used instead, then any selectable row, then the first row.
        return saved
            ?? Cards.FirstOrDefault(card => card.Recommended && card.Selectable)
            ?? Cards.FirstOrDefault(card => card.Selectable)
            ?? Cards.FirstOrDefault();
    }

    /// <summary>
    /// Uses the same fallback chain as CardFor but starts from SelectedCard, so the GPU row names a
    /// card even when the chooser is hidden. It is null only when there are no cards.
    /// </summary>
    private GpuChoiceRowViewModel? ChosenCard => SelectedCard
        ?? Cards.FirstOrDefault(card => card.Recommended && card.Selectable)
        ?? Cards.FirstOrDefault(card => card.Selectable)
        ?? Cards.FirstOrDefault();

    /// <summary>
    /// Maps the chosen row back to its reading by index, total memory and name. It returns null
    /// before a probe or when nothing matches.
    /// </summary>
    private GpuInfo? ChosenGpu()
    {
        var pick = ChosenCard;
        return pick is null || _certified is null
            ? null
            : _certified.Gpus.FirstOrDefault(gpu =>
                gpu.Index == pick.Index && gpu.TotalMb == pick.TotalMb && string.Equals(gpu.Name, pick.Name, StringComparison.Ordinal));
    }

    private string? ChosenDeviceName() => ChosenCard?.Name;

    /// <summary>
    /// Lists every card but the chosen one. Example: with the chosen card A and others B of 8192 MB
    /// and C of 4096 MB, it gives "Also present: B, 8.0 GB. C, 4.0 GB."; with a single card it
    /// gives null.
    /// </summary>
    private string? OtherDevicesSummary()
    {
        var chosen = ChosenCard;
        var others = Cards.Where(card => chosen is null || !SameCard(card, chosen)).ToArray();
        return others.Length == 0
            ? null
            : "Also present: " + string.Join(" ", others.Select(card => card.Name + ", " + Gigabytes(card.TotalMb) + "."));
    }

    private static bool SameCard(GpuChoiceRowViewModel left, GpuChoiceRowViewModel right) =>
        left.Index == right.Index &&
        left.TotalMb == right.TotalMb &&
        string.Equals(left.Name, right.Name, StringComparison.Ordinal);

    /// <summary>
    /// Matches on the check labels the report builder emits; any label not listed gets an empty
    /// figure.
    /// </summary>
    private string FigureFor(string check, HardwareSnapshot hardware)
    {
        switch (check)
        {
            case "GPU / VRAM":
            {
                var card = ChosenCard;
                if (card is not null)
                {
                    return Gigabytes(card.TotalMb);
                }
                // Reached only with no cards at all, and the primary card is read only when the
                // snapshot reports a CUDA card.
                return hardware.HasCudaGpu
                    ? Gigabytes(hardware.PrimaryGpu.TotalMb)
                    : "None";
            }
            case "Work-drive space":
                return hardware.DiskFreeGb.ToString("F0", CultureInfo.InvariantCulture) + " GB free";
            // Plain "Storage" means the root "/". "Storage D:\" looks up the drive named "D:\",
            // ignoring case. An empty figure is returned when no drive matches.
            case var storageCheck when storageCheck == "Storage" || storageCheck.StartsWith("Storage ", StringComparison.Ordinal):
                var driveName = storageCheck == "Storage"
                    ? "/"
                    : storageCheck[("Storage".Length + 1)..];
                var drive = hardware.Drives.FirstOrDefault(item =>
                    string.Equals(item.Name, driveName, StringComparison.OrdinalIgnoreCase) ||
                    (driveName == "/" && IsUnixRootMount(item.Name)));
                return drive is null
                    ? string.Empty
                    : drive.FreeGb.ToString("F0", CultureInfo.InvariantCulture) + " GB free";
            case "System RAM":
                return Gigabytes(hardware.TotalRamMb);
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Always false on Windows. Elsewhere, trailing separators are trimmed, so "/" and "//" both
    /// become empty and count as the root, while "/mnt/" becomes "/mnt" and does not.
    /// </summary>
    private static bool IsUnixRootMount(string mount)
    {
        if (OperatingSystem.IsWindows())
        {
            return false;
        }
        var trimmed = mount.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return trimmed.Length == 0 || string.Equals(trimmed, "/", StringComparison.Ordinal);
    }
}

/// <summary>
/// One row of the certification table. The fix travels with the row it concerns. Figure and
/// Device, when present, hand the view the parts of a row like GPU / VRAM to compose rather than
/// one pre-joined string.
/// </summary>
public sealed class HardwareCheckRowViewModel
{
    /// <summary>
    /// Splits a row into parts for the view. When a device name is given and the detail starts with
    /// that name followed by ": ", the prefix is removed so the name is not shown twice. Example:
    /// device "GPU X" with detail "GPU X: 24 GB" gives the detail "24 GB".
    /// </summary>
    public HardwareCheckRowViewModel(
        PreflightRow row,
        string figure,
        string? device = null,
        string? alsoPresent = null)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(figure);
        Check = row.Check;
        Tier = row.Status;
        // A null device becomes empty, so HasDevice is false and the detail is left whole.
        Device = device ?? string.Empty;
        Detail = HasDevice && row.Detail.StartsWith(Device + ": ", StringComparison.Ordinal)
            ? row.Detail[(Device.Length + 2)..]
            : row.Detail;
        Fix = row.Fix;
        Figure = figure;
        AlsoPresent = alsoPresent;
    }

    public string Check { get; }

    public ResourceTier Tier { get; }

    public string Detail { get; }

    public string? Fix { get; }

    public string Figure { get; }

    public string Device { get; }

    public string? AlsoPresent { get; }

    public bool HasDevice => Device.Length > 0;

    public bool HasAlsoPresent => !string.IsNullOrEmpty(AlsoPresent);

    /// <summary>
    /// Any tier other than Pass or Warn is labelled Fail.
    /// </summary>
    public string StatusLabel => Tier switch
    {
        ResourceTier.Pass => "Pass",
        ResourceTier.Warn => "Warn",
        _ => "Fail",
    };

    public bool HasFix => !string.IsNullOrEmpty(Fix);

    public bool IsPass => Tier == ResourceTier.Pass;

    public bool IsWarn => Tier == ResourceTier.Warn;

    public bool IsFail => Tier == ResourceTier.Fail;
}
