/*
 * Settles the folder that holds the work during the wizard. It proposes a default root, lets the
 * owner pick a folder or keep work on a drive, and validates and persists the choice through the
 * store. Every choice passes through Accept, which evaluates the path, measures free space and
 * then either commits the layout or only shows it. Refusals go through Refuse, which clears all
 * selection state. CommitChosenRoot, Validate and Leave read _layout, _displayLayout, _freeBytes
 * and _commitFailure together to decide whether the wizard may move on.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Navigation;
using Calletec.Infrastructure.Models;

namespace DradeDor.Onboarding.Acquisition;

public sealed partial class DataRootStep : ObservableObject, IWizardStep, IWizardNavigationSignal
{
    private readonly IFolderPicker _folderPicker;
    private readonly IDataRootStore _store;
    private readonly IFreeSpaceProbe _freeSpace;
    private readonly IHardlinkProbe _hardlinks;
    private readonly IAppInstallLocation _appLocation;
    private readonly StatusAreaViewModel? _status;

    /// <summary>
    /// The root that Accept settled on, shown in the view; a refusal clears it and sets RefusedPath
    /// instead.
    /// </summary>
    [ObservableProperty]
    private string? _selectedPath;

    [ObservableProperty]
    private string? _rejectionMessage;

    [ObservableProperty]
    private string? _refusedPath;

    /// <summary>
    /// _layout is set only by Accept with persist true, and it is what Validate, Leave and
    /// HasSelection treat as chosen; _displayLayout holds a layout that is shown without being
    /// committed.
    /// </summary>
    private DataRootLayout? _layout;
    private DataRootLayout? _displayLayout;
    /// <summary>
    /// Null means not measured or not measurable, which HasEnoughSpace treats as enough room.
    /// </summary>
    private long? _freeBytes;
    /// <summary>
    /// Holds the message from the last failed persist; while it is set, CommitChosenRoot does not
    /// try again and Validate blocks with it.
    /// </summary>
    private string? _commitFailure;
    /// <summary>
    /// Set once the owner picks a drive through KeepWorkOnDrive, so later default priming keeps
    /// that choice instead of replacing it.
    /// </summary>
    private bool _ownerChose;

    public const string FolderNotChosenCopy = "The folder could not be chosen.";

    public const string NotSettledReason = "Calletec has not settled on a folder to keep your work in.";

    public const string ChangeLocationLabel = "Change location";

    /// <summary>
    /// A committed layout always wins, so the path properties show a display-only layout only while
    /// nothing is committed.
    /// </summary>
    private DataRootLayout? VisibleLayout => _layout ?? _displayLayout;

    /// <summary>
    /// These defaults apply until ReadSpaceLinesFrom and ReadDrivesFrom swap in other sources; the
    /// drive list starts empty, so DefaultRoot then has no other drive to weigh.
    /// </summary>
    private Func<DriveSpaceLines> _spaceLines = () => DriveSpaceLines.WholeModelSet;

    private Func<IReadOnlyList<Calletec.Infrastructure.Hardware.DriveSpaceInfo>> _drives = () =>
        Array.Empty<Calletec.Infrastructure.Hardware.DriveSpaceInfo>();

    public DataRootStep(
        IFolderPicker folderPicker,
        IDataRootStore store,
        IFreeSpaceProbe freeSpace,
        IHardlinkProbe hardlinks,
        IAppInstallLocation appLocation,
        StatusAreaViewModel? status = null)
    {
        ArgumentNullException.ThrowIfNull(folderPicker);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(freeSpace);
        ArgumentNullException.ThrowIfNull(hardlinks);
        ArgumentNullException.ThrowIfNull(appLocation);
        _folderPicker = folderPicker;
        _store = store;
        _freeSpace = freeSpace;
        _hardlinks = hardlinks;
        _appLocation = appLocation;
        _status = status;
    }

    public static string RefusedReason(string path, string refusal)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(refusal);
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"Calletec cannot keep your work in {path}. {refusal}");
    }

    /// <summary>
    /// Example: with a refusal and RefusedPath D:\Work, the reason names D:\Work and then gives the
    /// refusal; with a refusal but no path, only the refusal is given; with neither,
    /// NotSettledReason is used.
    /// </summary>
    public string UnsettledReason =>
        RefusalSaid is { } refusal && RefusedPath is { Length: > 0 } path
            ? RefusedReason(path, refusal)
            : RefusalSaid ?? NotSettledReason;

    /// <summary>
    /// That one network-drive wording is swapped for a version from DataRootChoice that also states
    /// the minimum free space from SpaceLines; any other rejection passes through unchanged.
    /// </summary>
    public string? RefusalSaid =>
        string.Equals(
            RejectionMessage,
            "That folder is on a network drive. Choose a folder on a drive inside this computer.",
            StringComparison.Ordinal)
            ? DataRootChoice.NetworkVolumeRefusalWithRoom(SpaceLines.MinimumFreeBytes)
            : RejectionMessage;

    public event EventHandler? NavigationChanged;

    public string Id => "DataRoot";

    public string Title => "Where your work is kept";

    public DataRootLayout? Layout => _layout;

    /// <summary>
    /// True only for a committed layout, not for one that is merely shown.
    /// </summary>
    public bool HasSelection => _layout is not null;

    public string RuntimePath => VisibleLayout?.RuntimeRoot ?? string.Empty;

    public string ModelsPath => VisibleLayout?.ModelsRoot ?? string.Empty;

    public string ProjectsPath => VisibleLayout?.ProjectsRoot ?? string.Empty;

    public string FreeSpaceText =>
        _freeBytes is { } bytes && HasEnoughSpace
            ? Calletec.Infrastructure.Hardware.DiskSpace.DescribeFree(bytes) + " on this drive."
            : string.Empty;

    /// <summary>
    /// Unknown free space never blocks: only a measured value below the minimum makes this false.
    /// </summary>
    public bool HasEnoughSpace => _freeBytes is not { } bytes || bytes >= SpaceLines.MinimumFreeBytes;

    public DriveSpaceLines SpaceLines => _spaceLines();

    internal void ReadSpaceLinesFrom(Func<DriveSpaceLines> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        _spaceLines = lines;
    }

    internal void ReadDrivesFrom(Func<IReadOnlyList<Calletec.Infrastructure.Hardware.DriveSpaceInfo>> drives)
    {
        ArgumentNullException.ThrowIfNull(drives);
        _drives = drives;
    }

    /// <summary>
    /// The thresholds are read afresh on each access, so after their source changes only these
    /// notifications are needed to refresh the view and the wizard's navigation state.
    /// </summary>
    internal void SpaceLinesMoved()
    {
        OnPropertyChanged(nameof(SpaceLines));
        OnPropertyChanged(nameof(FreeSpaceText));
        OnPropertyChanged(nameof(HasEnoughSpace));
        OnPropertyChanged(nameof(SpaceCaution));
        NavigationChanged?.Invoke(this, EventArgs.Empty);
    }

    public long? FreeBytes => _freeBytes;

    /// <summary>
    /// The drive's work folder is only shown here; a later commit, MeasureAgain or forward Leave
    /// persists it.
    /// </summary>
    public void KeepWorkOnDrive(string driveRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(driveRoot);
        _ownerChose = true;
        Accept(DataRootChoice.WorkFolderOn(driveRoot), persist: false);
    }

    /// <summary>
    /// Re-measures and re-evaluates the shown path, and the one-argument Accept also commits it;
    /// with no selection nothing happens.
    /// </summary>
    public void MeasureAgain()
    {
        if (SelectedPath is not { } path)
        {
            return;
        }
        Accept(path);
    }

    /// <summary>
    /// Example: if the minimum were 20 GB and the comfortable level 60 GB, then 30 GB free gives
    /// the caution, while 10 GB or 80 GB gives null.
    /// </summary>
    public string? SpaceCaution =>
        _freeBytes is { } bytes &&
        bytes >= SpaceLines.MinimumFreeBytes &&
        bytes < SpaceLines.ComfortableFreeBytes
            ? "There is room to begin, but not for the whole model set. More space on this drive will be needed before every model is in place."
            : null;

    public IAsyncRelayCommand ChooseCommand => ChooseFolderCommand;

    /// <summary>
    /// Priming only shows a default; nothing is persisted until a commit or a forward Leave.
    /// </summary>
    public void Initialize() => PrimeDefault();

    public void PrimeDefault() => ChooseDefault(persist: false);

    /// <summary>
    /// With nothing committed, the shown path is committed, or a default root is chosen and
    /// committed. With a committed layout, free space is measured again, and the layout is
    /// persisted only when there is room and no earlier attempt failed. The result is always the
    /// normal Validate verdict.
    /// </summary>
    internal WizardValidation CommitChosenRoot()
    {
        if (_layout is null || _displayLayout is not null)
        {
            if (SelectedPath is not null)
            {
                Accept(SelectedPath);
            }
            else
            {
                ChooseDefault(persist: true);
            }
        }
        else
        {
            RefreshFreeSpace(_layout.Root);
            if (HasEnoughSpace && _commitFailure is null)
            {
                _commitFailure = DataRootChoice.TryPersist(_layout, _store);
            }
        }
        return Validate();
    }

    /// <summary>
    /// For the standalone download flow, which makes its own room demand: a chosen
    /// folder that is refused only for lack of room is still persisted here.
    /// </summary>
    internal WizardValidation CommitChosenRootWithoutDownloadRoom()
    {
        var validation = CommitChosenRoot();
        if (validation.CanAdvance)
        {
            return validation;
        }
        // Only a committed layout that is blocked for lack of room is persisted anyway; a refusal,
        // a missing choice or a persist failure still blocks as before.
        if (_layout is not null && !HasEnoughSpace)
        {
            _commitFailure = DataRootChoice.TryPersist(_layout, _store);
            return _commitFailure is { } stillFailing
                ? WizardValidation.Blocked(stillFailing)
                : WizardValidation.Valid;
        }
        return validation;
    }

    public void Enter(WizardDirection direction)
    {
    }

    /// <summary>
    /// Without a committed layout, a shown path with no rejection counts as valid when there is
    /// room, so a display-only default can advance; otherwise the unsettled reason blocks. With a
    /// committed layout, room is checked before any persist failure.
    /// </summary>
    public WizardValidation Validate()
    {
        if (_layout is null)
        {
            return SelectedPath is not null && RejectionMessage is null
                ? HasEnoughSpace ? WizardValidation.Valid : ShortOfRoom()
                : WizardValidation.Blocked(UnsettledReason);
        }
        if (!HasEnoughSpace)
        {
            return ShortOfRoom();
        }
        return _commitFailure is { } failure ? WizardValidation.Blocked(failure) : WizardValidation.Valid;
    }

    /// <summary>
    /// Reached only when HasEnoughSpace is false, which means _freeBytes holds a measured value.
    /// </summary>
    private WizardValidation ShortOfRoom() => WizardValidation.Blocked(
        string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"This drive has {ByteSize.Describe(_freeBytes)} free, and at least {ByteSize.Describe(SpaceLines.MinimumFreeBytes)} is needed. Free some space, or choose {ChangeLocationLabel}."));

    /// <summary>
    /// Going back is never vetoed. Going forward persists the committed layout again, whatever the
    /// free space, and a failure both vetoes the move and stays recorded for Validate.
    /// </summary>
    public LeaveVerdict Leave(WizardDirection direction)
    {
        if (direction == WizardDirection.Back)
        {
            return LeaveVerdict.Allow;
        }
        if (_layout is not { } layout)
        {
            return LeaveVerdict.Veto(UnsettledReason);
        }
        _commitFailure = DataRootChoice.TryPersist(layout, _store);
        return _commitFailure is { } failure ? LeaveVerdict.Veto(failure) : LeaveVerdict.Allow;
    }

    public bool ShouldSkip() => false;

    [RelayCommand]
    private async Task ChooseFolder()
    {
        // The native picker can fail outright; the failure is reported instead of
        // escaping the command unseen.
        string? picked;
        try
        {
            picked = await _folderPicker.PickFolderAsync("Choose where Calletec keeps its work");
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception) when (_status is not null)
        {
            _status.Post(FolderNotChosenCopy, ToastSeverity.Error);
            return;
        }
        // A null or empty result means the picker was dismissed.
        if (string.IsNullOrEmpty(picked))
        {
            return;
        }
        // The pick is judged against the remembered root, and the folder this returns, not the raw
        // pick, is what gets refused or accepted; an accepted pick is committed at once.
        var (folder, refusal) = DataRootChoice.WhereAPickedFolderKeepsWork(
            picked, _store.Current?.Root);
        if (refusal is not null)
        {
            Refuse(refusal, folder!);
            return;
        }
        Accept(folder!);
    }

    private void ChooseDefault(bool persist)
    {
        // What the owner chose is what they see: the browse page re-runs this on
        // every entry, so a drive the owner picked is kept rather than replaced
        // by the remembered root.
        if (_ownerChose && !persist && SelectedPath is { } chosen)
        {
            Accept(chosen, persist: false);
            return;
        }
        // After the owner's choice, candidates come in this order: the remembered root, unless
        // IsEphemeralAppImageExtract flags it, possibly swapped for a leftover root; then a folder
        // offered after a reset; then the computed default.
        if (_store.Current is { } current &&
            !Calletec.Infrastructure.Journal.AppDataPaths.IsEphemeralAppImageExtract(current.Root))
        {
            var preferred = DefaultRoot();
            if (TryAdoptLeftoverReady(current.Root, preferred) is { } adopted)
            {
                Accept(adopted, persist);
                return;
            }
            Accept(current.Root, persist);
            return;
        }
        if (_store.OfferedAfterReset is { Length: > 0 } offered)
        {
            Accept(offered, persist);
            return;
        }
        Accept(DefaultRoot(), persist);
    }

    private void ChooseAndCommit() => ChooseDefault(persist: true);

    /// <summary>
    /// Returns a root to use instead of existing, or null to keep existing. It acts only when
    /// existing is the default work root beside the app directory. An on-disk legacy root that
    /// differs and is preferred for its models wins first; otherwise preferred replaces existing
    /// only when they differ and ShouldPreferLegacyModels agrees.
    /// </summary>
    private string? TryAdoptLeftoverReady(string existing, string preferred)
    {
        if (!Calletec.Infrastructure.Journal.AppDataPaths.IsDefaultInstallWorkRoot(
                existing, _appLocation.AppDirectory))
        {
            return null;
        }
        if (Calletec.Infrastructure.Journal.AppDataPaths.TryOnDiskLegacyWorkRoot(_appLocation.AppDirectory) is { } legacy &&
            !Calletec.Infrastructure.Journal.HostPaths.AreEqual(existing, legacy) &&
            Calletec.Infrastructure.Journal.AppDataPaths.ShouldPreferOnDiskLegacyModels(existing, legacy))
        {
            return legacy;
        }
        if (Calletec.Infrastructure.Journal.HostPaths.AreEqual(existing, preferred))
        {
            return null;
        }
        if (!Calletec.Infrastructure.Journal.AppDataPaths.ShouldPreferLegacyModels(existing, preferred))
        {
            return null;
        }
        return preferred;
    }

    private void Accept(string path) => Accept(path, persist: true);

    private void Accept(string path, bool persist)
    {
        var (layout, refusal) = DataRootChoice.Evaluate(
            path, _store, _hardlinks, _appLocation);
        if (refusal is not null)
        {
            Refuse(refusal, path);
            return;
        }
        RejectionMessage = null;
        RefusedPath = null;
        // The accepted path, not the typed one: the browse page must show where
        // work actually goes.
        SelectedPath = layout!.Root;
        RefreshFreeSpace(layout.Root);
        // Without room the layout is still committed but not persisted, and Validate then blocks
        // with ShortOfRoom; a display-only accept leaves any earlier committed layout in place.
        if (persist)
        {
            _layout = layout;
            _displayLayout = null;
            _commitFailure = HasEnoughSpace ? DataRootChoice.TryPersist(_layout, _store) : null;
        }
        else
        {
            _displayLayout = layout;
        }
        RaiseSelectionChanged(selectionCommitted: persist);
    }

    private void Refuse(string refusal, string path)
    {
        // The remembered root is not touched.
        _layout = null;
        _displayLayout = null;
        _freeBytes = null;
        _commitFailure = null;
        SelectedPath = null;
        RefusedPath = path;
        RejectionMessage = refusal;
        // Raised as committed because _layout was cleared, so HasSelection may have changed.
        RaiseSelectionChanged(selectionCommitted: true);
    }

    private void RaiseSelectionChanged(bool selectionCommitted)
    {
        // A display-only accept leaves _layout alone, so HasSelection cannot have changed.
        if (selectionCommitted)
        {
            OnPropertyChanged(nameof(HasSelection));
        }
        OnPropertyChanged(nameof(RuntimePath));
        OnPropertyChanged(nameof(ModelsPath));
        OnPropertyChanged(nameof(ProjectsPath));
        OnPropertyChanged(nameof(FreeSpaceText));
        OnPropertyChanged(nameof(HasEnoughSpace));
        OnPropertyChanged(nameof(SpaceCaution));
        NavigationChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RefreshFreeSpace(string root)
    {
        // A probe result of null leaves the space unknown, which the space checks treat as enough.
        _freeBytes = _freeSpace.GetAvailableFreeBytes(root);
        OnPropertyChanged(nameof(FreeSpaceText));
        OnPropertyChanged(nameof(HasEnoughSpace));
        OnPropertyChanged(nameof(SpaceCaution));
    }

    /// <summary>
    /// The roomiest suitable work root across the known drives is chosen, falling back to the
    /// default beside the app directory when none is found.
    /// </summary>
    private string DefaultRoot()
    {
        var preferred = Calletec.Infrastructure.Journal.AppDataPaths.DefaultWorkRoot(
            _appLocation.AppDirectory);
        return DataRootChoice.RoomiestWorkRoot(
            preferred, _drives(), SpaceLines, _hardlinks, _appLocation) ?? preferred;
    }
}
