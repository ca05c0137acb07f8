/*
 * Keeps the main window's state: which screen is open, whether the welcome home screen still fills
 * the window, how wide the side pane is, and a rail of likeness groups kept in step with the
 * registry. Rail commands, Show and the welcome's callbacks all end in Open and Select, which
 * check availability, choose the likeness in the registry, mark one tab selected and raise change
 * notifications so the view rebinds. The registry's Changed event, the work register and the
 * activity ledger feed back through RefreshGroups and NotifyActivityChanged. Leaving home holds
 * back the first screen's content until a dispatcher post calls FinishOpening.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Sections.Consent;
using DradeDor.Sections.Home;
using DradeDor.Sections.Library.Voice;
using DradeDor.Sections.Retirement;
using DradeDor.Sections.Settings;
using DradeDor.Themes;

namespace DradeDor.Sections.Work;

/// <summary>
/// The window that Start drops you into: a rail on the left and the open screen
/// on the right. Home is where the app opens.
/// </summary>
public sealed class WorkShellViewModel : ObservableObject
{
    public const string NewLikenessTabId = "new-likeness";
    public const string RenameLikenessLabel = "Rename this likeness";
    public const string DeleteLikenessLabel = "Delete this likeness…";

    /// <summary>
    /// The open screen never gets less than this much of the window.
    /// </summary>
    public const double ScreenFloor = 560;

    /// <summary>
    /// Needs at least one tab, and the first must be open, because Tabs[0] is used throughout as
    /// the photographs screen and as the screen entered from the welcome. The optional services may
    /// be null. Without a registry no likeness can be chosen, so every group navigation returns
    /// false. Without settings the pane width and folded groups are kept only in memory.
    /// </summary>
    public WorkShellViewModel(
        IReadOnlyList<WorkTab> tabs,
        IReadOnlyList<WorkTab> footer,
        StatusAreaViewModel status,
        ActivityAreaViewModel activity,
        IRunInFlight runInFlight,
        HomeViewModel home,
        IWorkInProgress? work = null,
        ISettingsStore? settings = null,
        ILikenessRegistry? likenesses = null,
        IReadOnlyList<WorkTab>? partTabs = null)
    {
        ArgumentNullException.ThrowIfNull(tabs);
        ArgumentNullException.ThrowIfNull(footer);
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(activity);
        ArgumentNullException.ThrowIfNull(runInFlight);
        ArgumentNullException.ThrowIfNull(home);
        if (tabs.Count == 0) throw new ArgumentException("The work shell needs at least one tab.", nameof(tabs));
        if (!tabs[0].IsOpen) throw new ArgumentException("The first tab must be open.", nameof(tabs));

        Tabs = new ObservableCollection<WorkTab>(tabs);
        Footer = new ObservableCollection<WorkTab>(footer);
        Status = status;
        Activity = activity;
        RunInFlight = runInFlight;
        _home = home;
        // Home calls back into this model, so Start and the welcome's tab links pass the same
        // availability checks as the rail.
        _home.AttachEnter(EnterFromWelcome);
        _home.AttachOpenTab(OpenFromWelcome);
        _work = work;
        _settings = settings;
        // A stored width outside the pane bounds is clamped on the way in. Without settings the
        // default of 240 stays.
        if (settings is not null) _ownerPaneWidth = PaneWidths.Clamp(settings.NavPaneWidth);
        // A null argument passes the can-execute check, but Select then refuses it. Unlisted tabs
        // disable the command.
        SelectCommand = new RelayCommand<WorkTab>(SelectFromRail, tab => tab is null || tab.IsListed);
        OpenActivityCommand = new RelayCommand(OpenActivity, () => ActivityPlace is not null);
        Activity.Ledger.PropertyChanged += OnLedgerChanged;
        if (_work is not null) _work.PropertyChanged += OnWorkChanged;
        _likenesses = likenesses;
        _partTabs = partTabs is null ? [] : [.. partTabs];
        // Select and rename pass the argument on with a null-forgiving operator, but the methods
        // they call check for null themselves and return false.
        SelectGroupCommand = new RelayCommand<LikenessGroup?>(group => SelectGroup(group!));
        SelectItemCommand = new RelayCommand<LikenessMenuItem?>(item => SelectItem(item!));
        ToggleGroupCommand = new RelayCommand<LikenessGroup?>(group => { if (group is not null) SetCollapsed(group, !group.IsCollapsed); });
        // Enabled only for groups that allow renaming; delete is enabled for any group and does
        // its own refusing.
        RenameGroupCommand = new RelayCommand<LikenessGroup?>(group => RenameGroup(group!), group => group is not null && group.CanRename);
        DeleteGroupCommand = new RelayCommand<LikenessGroup?>(group => DeleteGroup(group!), group => group is not null);
        if (_likenesses is not null) _likenesses.Changed += OnLikenessesChanged;
        // Runs once here so tab work ledgers, activity properties and the rail's groups are filled
        // before the view first binds. FollowWork ends in RefreshGroups.
        FollowWork();
    }

    private readonly HomeViewModel _home;
    private readonly IWorkInProgress? _work;
    private readonly ISettingsStore? _settings;
    private double _shellWidth;
    /// <summary>
    /// The width the owner took: on screen only while there is room, and what
    /// comes back when a tab that was narrower is gone.
    /// </summary>
    private double _ownerPaneWidth = 240;
    /// <summary>
    /// Keeps the open tab; Current hides it while _atHome is true.
    /// </summary>
    private WorkTab? _current;
    /// <summary>
    /// The tab just opened from home, whose screen is not handed out until the
    /// dispatcher comes back to it.
    /// </summary>
    private WorkTab? _deferredBuildFor;
    /// <summary>
    /// Starts true: the window opens on the home screen, which spans both columns. Only Select sets
    /// it to false, and nothing here sets it back.
    /// </summary>
    private bool _atHome = true;
    private readonly ILikenessRegistry? _likenesses;
    private readonly List<WorkTab> _partTabs;
    /// <summary>
    /// Set when the photographs screen was opened through a likeness group rather than from the
    /// rail head. RefreshMarks then marks the chosen group instead of the head tab, and clears the
    /// flag whenever another screen is current.
    /// </summary>
    private bool _photographsFromGroup;
    /// <summary>Why Scenes stays shut while a training run is held.</summary>
    internal const string ScenesDuringRunCopy = "Training is running. A scene can be rendered once it finishes.";
    public const string VoiceTabId = "voice";
    public const string AddVoiceTabId = "add-voice";
    public const string PassTabId = "pass";
    public const string MachineTabId = "machine";
    public const string TrainingTabId = "training";
    public const string ScenesTabId = "scenes";
    /// <summary>
    /// Set by AttachGroupActions after construction. Until then rename and delete do nothing and
    /// return false.
    /// </summary>
    private ILikenessGroupActions? _groupActions;

    /// <summary>The tabs shown at the head of the rail.</summary>
    public ObservableCollection<WorkTab> RailTabs { get; } = new();

    /// <summary>One group on the rail for each likeness.</summary>
    public ObservableCollection<LikenessGroup> Groups { get; } = new();

    public bool HasGroups => Groups.Count > 0;

    /// <summary>
    /// Read live from the registry; null when there is no registry or nothing is chosen.
    /// </summary>
    public string? ChosenLikenessId => _likenesses?.SelectedId;

    public IReadOnlyList<WorkTab> PartTabs => _partTabs;

    public IRelayCommand<LikenessGroup?> SelectGroupCommand { get; }

    public IRelayCommand<LikenessMenuItem?> SelectItemCommand { get; }

    public IRelayCommand<LikenessGroup?> ToggleGroupCommand { get; }

    public IRelayCommand<LikenessGroup?> RenameGroupCommand { get; }

    public IRelayCommand<LikenessGroup?> DeleteGroupCommand { get; }

    internal void AttachGroupActions(ILikenessGroupActions actions)
    {
        ArgumentNullException.ThrowIfNull(actions);
        _groupActions = actions;
    }

    /// <summary>
    /// Does nothing if the group is already in that state, or if it is asked to fold and cannot.
    /// Otherwise it saves the whole set of folded ids. A failed write leaves the group folded on
    /// screen but not saved.
    /// </summary>
    public void SetCollapsed(LikenessGroup group, bool collapsed)
    {
        ArgumentNullException.ThrowIfNull(group);
        if (group.IsCollapsed == collapsed || (collapsed && !group.CanFold)) return;
        group.IsCollapsed = collapsed;
        KeepCollapsed();
    }

    /// <summary>
    /// Unhooks the registry's Changed handler and the work register's, so work that ends after the
    /// shell is gone refreshes nothing; the ledger handler added in the constructor stays attached.
    /// </summary>
    internal void DetachLikenesses()
    {
        if (_likenesses is not null) _likenesses.Changed -= OnLikenessesChanged;
        if (_work is not null) _work.PropertyChanged -= OnWorkChanged;
    }

    public ObservableCollection<WorkTab> Tabs { get; }

    public ObservableCollection<WorkTab> Footer { get; }

    public StatusAreaViewModel Status { get; }

    public ActivityAreaViewModel Activity { get; }

    /// <summary>The pass, once it is running, wherever anyone goes.</summary>
    public IRunInFlight RunInFlight { get; }

    /// <summary>
    /// Work begun somewhere now: its row points at the screen it left.
    /// The last one begun stands for all of them
    /// until each sets its own.
    /// </summary>
    public EffortLedgerViewModel? ActivityLedger =>
        ShownWork()?.Ledger ?? (Activity.Ledger.IsWorking ? Activity.Ledger : null);

    /// <summary>
    /// True when any register item that is not detached exists, or when the activity area's own
    /// ledger reports working. It is false when neither holds, and the card is then hidden.
    /// </summary>
    public bool ShowsActivity => ActivityLedger is not null;

    /// <summary>Where the card leads, until it leads away.</summary>
    public WorkTab? ActivityPlace
    {
        // Null when the latest non-detached work names no place, or names the open screen, so the
        // card never links to where you already are. Otherwise it is the first tab with that id in
        // Tabs, then Footer. Part tabs are not searched, so a place that matches only a part tab
        // also gives null.
        get
        {
            var place = ShownWork()?.Place;
            return place is null || string.Equals(place, Current?.Id, StringComparison.Ordinal)
                ? null
                : Tabs.Concat(Footer).FirstOrDefault(tab => string.Equals(tab.Id, place, StringComparison.Ordinal));
        }
    }

    public bool ActivityHasPlace => ActivityPlace is not null;

    /// <summary>One of the tabs on the rail. Ignored while the tab is closed.</summary>
    public IRelayCommand<WorkTab?> SelectCommand { get; }

    /// <summary>
    /// Can run only while ActivityPlace is non-null. NotifyActivityChanged re-evaluates it whenever
    /// the work or the current tab changes.
    /// </summary>
    public IRelayCommand OpenActivityCommand { get; }

    /// <summary>
    /// What would keep this tab from opening now, best said before anyone tries
    /// it. Scenes is the only one named: it reads the
    /// model, which a running pass is rewriting.
    /// </summary>
    public Availability AvailabilityOf(WorkTab? tab) =>
        tab is not null && string.Equals(tab.Id, ScenesTabId, StringComparison.Ordinal)
            ? RunInFlight.Presence switch
            {
                RunPresence.Held => Availability.Withheld(ScenesDuringRunCopy),
                RunPresence.LeftGoing => Availability.Withheld(
                    "A training run was left going. Open Training to see where it stands, then come back."),
                _ => Availability.Available,
            }
            : Availability.Available;

    /// <summary>
    /// The width the owner asked for — what the pane returns to whenever there
    /// is room. The width on screen can be less.
    /// </summary>
    public double OwnerPaneWidth
    {
        get => _ownerPaneWidth;
        // PaneWidth is derived from this field, so it is re-announced with it.
        private set { if (SetProperty(ref _ownerPaneWidth, value)) OnPropertyChanged(nameof(PaneWidth)); }
    }

    /// <summary>
    /// What the window is laid out in, measured before the contents are:
    /// the pane is never wider than its owner asked, nor
    /// than the window is wide — so the window may be narrower than the widths
    /// added up. Zero until the window has been measured.
    /// </summary>
    public double ShellWidth
    {
        get => _shellWidth;
        // Starts at zero. Each new measurement re-announces PaneWidth, since the room left for the
        // pane depends on it.
        set { if (SetProperty(ref _shellWidth, value)) OnPropertyChanged(nameof(PaneWidth)); }
    }

    /// <summary>The width on screen, bounded as the owner's width is.</summary>
    public double PaneWidth =>
        Math.Max(PaneWidths.Narrowest, Math.Min(PaneWidths.Clamp(_ownerPaneWidth), WidestPane()));

    /// <summary>
    /// Clamps a drag to 200–400. If the result reaches the widest the window allows, the larger of
    /// the stored and dragged widths is kept, so a narrow window does not erase a wider choice.
    /// Otherwise the drag is taken. E.g. room 300, stored 350: a drag to 320 keeps 350, and a drag
    /// to 260 stores 260. Nothing is saved until CommitPaneWidth.
    /// </summary>
    public void ResizePane(double width)
    {
        // NaN is dropped here because Math.Clamp would pass it through unchanged.
        if (double.IsNaN(width)) return;
        var owner = Math.Clamp(width, PaneWidths.Narrowest, PaneWidths.Widest);
        OwnerPaneWidth = owner >= WidestPane() ? Math.Max(_ownerPaneWidth, owner) : owner;
    }

    /// <summary>
    /// Goes back to the default of 240 and saves it at once.
    /// </summary>
    public void ResetPaneWidth()
    {
        OwnerPaneWidth = 240;
        CommitPaneWidth();
    }

    /// <summary>Keeps the owner's width for the next start, if it can be saved.</summary>
    public void CommitPaneWidth()
    {
        if (_settings is null) return;
        // Input/output and access failures are swallowed, and the width stays in memory for this
        // run only.
        try
        {
            _settings.NavPaneWidth = _ownerPaneWidth;
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// An unmeasured width, meaning zero, negative or NaN (the negated comparison also catches
    /// NaN), allows 400. Otherwise the room is the window width less the scaled screen floor,
    /// capped at 400. E.g. 900 wide with a scaled floor of 560 gives 340. The result can fall below
    /// 200, and PaneWidth then still holds 200.
    /// </summary>
    private double WidestPane()
    {
        if (!(_shellWidth > 0)) return 400;
        return Math.Min(400, _shellWidth - OsPreferences.Scaled(ScreenFloor));
    }

    public bool IsAtHome => _atHome;
    /// <summary>
    /// At home the content starts in column 0 and spans both columns, covering the pane. Away from
    /// home it sits in column 1 beside the pane.
    /// </summary>
    public int ContentColumn => _atHome ? 0 : 1;
    public int ContentColumnSpan => _atHome ? 2 : 1;

    public WorkTab? Current => _atHome ? null : _current;

    /// <summary>The workspace is built behind the welcome, but not handed out until the first tab asks for it.</summary>
    public object? CurrentContent => _atHome
        ? _home
        : _deferredBuildFor is null ? _current!.Content : null;

    /// <summary>
    /// Away from home, _current is non-null, since only Select clears _atHome and it sets _current
    /// first.
    /// </summary>
    public string CurrentTitle => _atHome ? _home.Greeting : _current!.DisplayTitle;

    /// <summary>
    /// Packages come and go while a screen is on. A gate that opens frees its
    /// tab for choosing; one that closes on a screen already open changes
    /// nothing until you go back to it.
    /// </summary>
    public void RefreshGates()
    {
        // Only tabs that have never opened re-check their gates. A gate that opens re-evaluates
        // the rail command. Groups are refreshed either way, because their entries read the
        // Training and Scenes tabs' state.
        var any = false;
        foreach (var tab in Tabs)
        {
            if (tab.HasOpened) continue;
            tab.RefreshGate();
            any |= tab.HasOpened;
        }
        if (any) SelectCommand.NotifyCanExecuteChanged();
        RefreshGroups();
    }

    /// <summary>
    /// Sends the window to the screen with this id — including one opened only
    /// for the moment, like a part tab handed wholly to whatever has no
    /// likeness behind it.
    /// </summary>
    public bool Show(string id)
    {
        // A likeness id is split into a likeness and a part. The photographs part selects the
        // group, and any other part is matched against the group's entries, ignoring case. If no
        // group has that likeness, the id falls through to plain tabs, including part tabs,
        // matched exactly. A closed or unknown tab gives false.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        if (LikenessGroupIds.TrySplit(id, out var likenessId, out var part))
        {
            var owner = GroupOf(likenessId);
            if (owner is not null)
            {
                if (string.Equals(part, "photographs", StringComparison.Ordinal))
                    return SelectGroup(owner);
                var entry = owner.Items.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
                return entry is not null && SelectItem(entry);
            }
        }
        foreach (var tab in Tabs.Concat(Footer).Concat(_partTabs))
            if (string.Equals(tab.Id, id, StringComparison.Ordinal) && tab.IsOpen) return Select(tab);
        return false;
    }

    /// <summary>
    /// Moves to the tab after <paramref name="id"/>'s, if there is one and it
    /// is open.
    /// </summary>
    public bool AdvanceFrom(string id)
    {
        var next = After(id);
        return next is not null && next.IsOpen && Select(next);
    }

    /// <summary>The tab after <paramref name="id"/>'s, open or not, or null if it is last.</summary>
    public WorkTab? After(string id)
    {
        // Searches Tabs only, not Footer or part tabs. The last tab and an unknown id both give
        // null.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        for (var i = 0; i < Tabs.Count - 1; i++)
            if (string.Equals(Tabs[i].Id, id, StringComparison.Ordinal)) return Tabs[i + 1];
        return null;
    }

    /// <summary>
    /// Does nothing once away from home. Otherwise it opens the first tab, subject to the usual
    /// availability check in Select.
    /// </summary>
    internal void EnterFromWelcome()
    {
        if (!_atHome || Tabs.Count == 0) return;
        Select(Tabs[0]);
    }

    private void NotifyHomeLayoutChanged()
    {
        OnPropertyChanged(nameof(IsAtHome));
        OnPropertyChanged(nameof(ContentColumn));
        OnPropertyChanged(nameof(ContentColumnSpan));
    }

    private void OnWorkChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name means every property changed, so it is handled like a Working
        // change.
        if (e.PropertyName is null or nameof(IWorkInProgress.Working))
            FollowWork();
    }

    private void OnLedgerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null or nameof(EffortLedgerViewModel.IsWorking))
            NotifyActivityChanged();
    }

    /// <summary>
    /// Reads the register's current answer and carries it onto the model each
    /// tab is built from, then reports it.
    /// </summary>
    private void FollowWork()
    {
        // Each tab gets the ledger of the last register item placed on its id, or null. E.g. two
        // items placed on "training" leave the later one's ledger. Part tabs are not given work.
        var all = _work?.Working ?? [];
        foreach (var tab in Tabs.Concat(Footer))
            tab.Work = all.LastOrDefault(item => string.Equals(item.Place, tab.Id, StringComparison.Ordinal))?.Ledger;
        NotifyActivityChanged();
        RefreshGroups();
    }

    private void NotifyActivityChanged()
    {
        OnPropertyChanged(nameof(ActivityLedger));
        OnPropertyChanged(nameof(ShowsActivity));
        OnPropertyChanged(nameof(ActivityPlace));
        OnPropertyChanged(nameof(ActivityHasPlace));
        OpenActivityCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The last work that names where it is, whether anyone is watching it.</summary>
    private WorkInProgressItem? ShownWork() =>
        _work?.Working.LastOrDefault(item => item.Kind != WorkKind.Detached);

    private void OpenActivity()
    {
        if (ActivityPlace is { } tab) Select(tab);
    }

    private void OnCurrentTabPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WorkTab.DisplayTitle)) OnPropertyChanged(nameof(CurrentTitle));
        // Content changes are passed on only once the first build is no longer pending, so the
        // view sees null until FinishOpening runs.
        if (e.PropertyName == nameof(WorkTab.Content) && _deferredBuildFor is null) OnPropertyChanged(nameof(CurrentContent));
    }

    /// <summary>
    /// A tab chosen on the welcome that is withheld leaves home for the first
    /// tab instead, and the status line says why.
    /// </summary>
    private bool OpenFromWelcome(string id)
    {
        // If the tab chosen on the welcome is open but withheld, the first tab opens instead, the
        // reason is posted, and the call still returns false. Every other case goes to Select,
        // which also returns false for an unknown (null) or closed tab.
        var tab = Tabs.Concat(Footer).FirstOrDefault(candidate => string.Equals(candidate.Id, id, StringComparison.Ordinal));
        if (_atHome && tab is not null && tab.IsOpen &&
            AvailabilityOf(tab) is { IsAvailable: false, Reason: { } withheld })
        {
            EnterFromWelcome();
            SayWithheld(withheld);
            return false;
        }
        return Select(tab);
    }

    private void SayWithheld(string withheld)
    {
        // Posts at most one toast per message while an identical one is still shown, so repeated
        // refusals do not stack.
        if (!Status.Toasts.Any(toast => string.Equals(toast.Message, withheld, StringComparison.Ordinal)))
            Status.Post(withheld, ToastSeverity.Info);
    }

    /// <summary>
    /// Refuses null, closed and withheld tabs. Choosing the tab already open away from home
    /// succeeds and changes nothing. Otherwise every tab in all three lists is marked selected only
    /// if it is this one, and the status toasts are cleared.
    /// </summary>
    private bool Select(WorkTab? tab)
    {
        if (tab is null || !tab.IsOpen) return false;
        if (!_atHome && tab == _current) return true;
        if (AvailabilityOf(tab) is { IsAvailable: false, Reason: { } withheld })
        {
            SayWithheld(withheld);
            return false;
        }
        foreach (var each in Tabs.Concat(Footer).Concat(_partTabs))
            each.IsSelected = each == tab;
        Status.Clear();
        // First departure from home: the chosen tab's content is held back by _deferredBuildFor,
        // so CurrentContent is null while the layout switches columns. The title is announced at
        // once.
        if (_atHome)
        {
            _atHome = false;
            _current = tab;
            _deferredBuildFor = tab;
            _current.PropertyChanged += OnCurrentTabPropertyChanged;
            NotifyHomeLayoutChanged();
            OnPropertyChanged(nameof(Current));
            OnPropertyChanged(nameof(CurrentTitle));
            OnPropertyChanged(nameof(CurrentContent));
            NotifyActivityChanged();
            var opening = tab;
            // The closure keeps this tab, so if another tab is chosen first, which clears
            // _deferredBuildFor, the posted FinishOpening finds a mismatch and does nothing.
            Activity.Dispatcher.Post(() => FinishOpening(opening));
            RefreshMarks();
            return true;
        }
        // Any later choice drops a pending first build, so this tab's content is handed out at
        // once.
        _deferredBuildFor = null;
        var previous = _current;
        // When the tab really changes, the title and content handler moves from the old tab to the
        // new one. Re-choosing the same tab leaves the subscriptions as they are.
        if (SetProperty(ref _current, tab))
        {
            if (previous is not null) previous.PropertyChanged -= OnCurrentTabPropertyChanged;
            _current.PropertyChanged += OnCurrentTabPropertyChanged;
            OnPropertyChanged(nameof(Current));
            OnPropertyChanged(nameof(CurrentContent));
            OnPropertyChanged(nameof(CurrentTitle));
            NotifyActivityChanged();
        }
        // The Settings screen's record is re-read only when that screen is chosen away from home
        // and is already built.
        RefreshExamineRecordIfSettings(tab);
        RefreshMarks();
        return true;
    }

    internal bool AwaitsFirstBuild => _deferredBuildFor is not null;

    /// <summary>
    /// Lets a caller finish the pending first build at once. The dispatcher post queued by Select
    /// then finds nothing pending and returns.
    /// </summary>
    internal void FinishOpening() => FinishOpening(_deferredBuildFor);

    private void FinishOpening(WorkTab? opening)
    {
        if (opening is null || _deferredBuildFor != opening) return;
        _deferredBuildFor = null;
        OnPropertyChanged(nameof(CurrentContent));
        OnPropertyChanged(nameof(CurrentTitle));
    }

    private void SelectFromRail(WorkTab? tab)
    {
        // Choosing the first tab from the rail head clears the group mark, so the head tab, not a
        // likeness group, shows as selected.
        if (tab is not null && tab == Tabs[0]) _photographsFromGroup = false;
        Select(tab);
        RefreshMarks();
    }

    /// <summary>
    /// Looks in Tabs, then part tabs, but not Footer. The first match wins, so a tab in Tabs hides
    /// a part tab with the same id.
    /// </summary>
    private WorkTab? TabById(string id) =>
        Tabs.Concat(_partTabs).FirstOrDefault(tab => string.Equals(tab.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Likeness ids are compared ignoring case, here and in the chosen-likeness check.
    /// </summary>
    private LikenessGroup? GroupOf(string likenessId) =>
        Groups.FirstOrDefault(group => string.Equals(group.LikenessId, likenessId, StringComparison.OrdinalIgnoreCase));

    private void OnLikenessesChanged(object? sender, EventArgs e)
    {
        // Rebuilding Groups changes bound collections, so it runs at once only on the dispatcher's
        // thread and is otherwise posted there.
        if (Activity.Dispatcher.CheckAccess())
        {
            RefreshGroups();
            return;
        }
        Activity.Dispatcher.Post(RefreshGroups);
    }

    /// <summary>
    /// Brings the rail's groups in line with the registry: existing groups are
    /// kept and updated, new ones remember whether they were folded, and the
    /// head of the rail follows whether any likeness exists yet.
    /// </summary>
    private void RefreshGroups()
    {
        // Reuses group objects by id, so bindings and fold state survive. A changed entry is
        // updated in place, and its items are told the chosen state may have moved. Folded ids are
        // read from settings only when a new group appears.
        var entries = _likenesses?.Likenesses ?? [];
        HashSet<string>? collapsed = null;
        var groups = new List<LikenessGroup>(entries.Count);
        foreach (var entry in entries)
        {
            var group = GroupOf(entry.Id);
            if (group is not null)
            {
                if (!entry.Equals(group.Entry))
                {
                    group.Update(entry);
                    foreach (var item in group.Items) item.ChosenChanged();
                }
                groups.Add(group);
            }
            else
            {
                collapsed ??= CollapsedIds();
                groups.Add(new LikenessGroup(entry, collapsed.Contains(entry.Id)));
            }
        }
        // Groups gone from the registry are removed back to front so indices stay valid. Then
        // insert and move make Groups match registry order. E.g. Groups [A,B,C] and registry
        // [C,A]: B is removed, then C moves from 1 to 0.
        for (var i = Groups.Count - 1; i >= 0; i--)
            if (!groups.Contains(Groups[i])) Groups.RemoveAt(i);
        for (var i = 0; i < groups.Count; i++)
        {
            var at = Groups.IndexOf(groups[i]);
            if (at < 0) Groups.Insert(i, groups[i]);
            else if (at != i) Groups.Move(at, i);
        }

        var chosen = ChosenLikenessId;
        var runId = _likenesses?.TrainingRunLikenessId;
        var runGroup = runId is null ? null : GroupOf(runId);
        // While any likeness has pictures in training, every group is judged against the group
        // that owns the registry's run, which is null if that id has no group. Otherwise each
        // group counts as owning its own Training entry.
        var anyTraining = Groups.Any(group => group.Entry.StateOf(LikenessParts.Pictures) == LikenessPartState.Training);
        foreach (var group in Groups)
        {
            group.IsChosen = chosen is not null && string.Equals(group.LikenessId, chosen, StringComparison.OrdinalIgnoreCase);
            RefreshItems(group, anyTraining ? runGroup : group);
        }

        // Once likenesses exist, the head shows only the first tab. Before that it shows
        // FirstRunHead. RailTabs is cleared and refilled only when its sequence differs.
        List<WorkTab> head = HasGroups ? [Tabs[0]] : FirstRunHead();
        if (!RailTabs.SequenceEqual(head))
        {
            RailTabs.Clear();
            foreach (var tab in head) RailTabs.Add(tab);
        }
        Tabs[0].KeepsLabel = HasGroups;
        NameTheVoiceStandIns();
        OnPropertyChanged(nameof(HasGroups));
        OnPropertyChanged(nameof(ChosenLikenessId));
        RefreshMarks();
    }

    /// <summary>Before any likeness exists the rail shows every tab, Training only while a run is around.</summary>
    private List<WorkTab> FirstRunHead() =>
        Tabs.Where(tab => _likenesses is null
                          || !string.Equals(tab.Id, TrainingTabId, StringComparison.Ordinal)
                          || RunInFlight.Presence != RunPresence.None)
            .ToList();

    /// <summary>
    /// A trained likeness is renamed on Scenes. Any other likeness is renamed on photographs,
    /// marked as opened from the group. The rename action runs only if the open succeeded.
    /// </summary>
    private bool RenameGroup(LikenessGroup? group)
    {
        if (group is null || !group.CanRename || _groupActions is not { } actions) return false;
        return group.IsTrained
            ? Open(group, TabById(ScenesTabId), false) && actions.RenameOnScenes()
            : Open(group, Tabs[0], true) && actions.RenameOnPhotographs();
    }

    /// <summary>
    /// Checks run in order: a likeness in training is refused. A trained one is refused while a run
    /// is held or left going, and is otherwise asked about on Scenes. An untrained one whose voice
    /// is ready is refused. The rest are asked about on photographs.
    /// </summary>
    private bool DeleteGroup(LikenessGroup? group)
    {
        if (group is null || _groupActions is not { } actions) return false;
        if (group.IsTraining)
        {
            // A training group whose pictures are not in training gets the copy for a voice being
            // prepared.
            var why = group.Entry.StateOf(LikenessParts.Pictures) == LikenessPartState.Training
                ? LikenessDeletionCopy.WhileTraining(group.Name)
                : LikenessDeletionCopy.WhileVoicePrepares(group.Name);
            actions.Refuse("Before this likeness can be deleted", why);
            return false;
        }
        if (group.IsTrained)
        {
            var held = RunInFlight.Presence switch
            {
                RunPresence.Held => "Training is running. This likeness can be deleted once it finishes.",
                RunPresence.LeftGoing => "A training run was left going. Open Training to see where it stands, then come back.",
                _ => null,
            };
            if (held is not null)
            {
                actions.Refuse("Before this likeness can be deleted", held);
                return false;
            }
            return Open(group, TabById(ScenesTabId), false) && AskedOrSaidWhy(actions.DeleteOnScenes(), group, actions);
        }
        if (group.Entry.StateOf(LikenessParts.Voice) == LikenessPartState.Ready)
        {
            actions.Refuse("Before this likeness can be deleted", LikenessDeletionCopy.WhileVoiceKept(group.Name));
            return false;
        }
        return SelectGroup(group) && AskedOrSaidWhy(actions.DeleteOnPhotographs(group.LikenessId, group.Name), group, actions);
    }

    /// <summary>
    /// A false answer means the question could not be put now, so the refusal explains that
    /// instead. The answer is passed through either way.
    /// </summary>
    private static bool AskedOrSaidWhy(bool answered, LikenessGroup group, ILikenessGroupActions actions)
    {
        if (!answered)
            actions.Refuse("Before this likeness can be deleted", LikenessDeletionCopy.CannotAskNow(group.Name));
        return answered;
    }

    /// <summary>
    /// Lays out the entries under one likeness and says why any of them cannot
    /// be opened now. Training is only shown for the likeness whose run it holds.
    /// </summary>
    private void RefreshItems(LikenessGroup group, LikenessGroup? runOwner)
    {
        // Entries are built in a fixed order: Training, Scenes, Voice, Add voice, Add pictures.
        // Training needs a picture state, a non-legacy entry, and a listed Training tab. It also
        // needs either a non-default state or the chosen group. The item list is replaced only
        // when the kinds differ, and existing item objects are reused by kind.
        var entry = group.Entry;
        var training = TabById(TrainingTabId);
        var scenes = TabById(ScenesTabId);
        var pictures = entry.StateOf(LikenessParts.Pictures);
        var kinds = new List<LikenessItemKind>(4);
        // A null picture state leaves out both Training and Scenes.
        if (pictures is { } state)
        {
            if (!entry.IsLegacy && training is not null && training.IsListed &&
                (state != default || group.IsChosen))
                kinds.Add(LikenessItemKind.Training);
            kinds.Add(LikenessItemKind.Scenes);
        }
        if (entry.Has.HasFlag(LikenessParts.Voice)) kinds.Add(LikenessItemKind.Voice);
        if (!entry.IsLegacy && entry.Missing.HasFlag(LikenessParts.Voice)) kinds.Add(LikenessItemKind.AddVoice);
        if (entry.Missing.HasFlag(LikenessParts.Pictures)) kinds.Add(LikenessItemKind.AddPictures);

        if (!group.Items.Select(item => item.Kind).SequenceEqual(kinds))
        {
            var kept = group.Items.ToDictionary(item => item.Kind);
            group.Items.Clear();
            foreach (var kind in kinds)
                group.Items.Add(kept.TryGetValue(kind, out var item) ? item : new LikenessMenuItem(group, kind));
            group.ItemsChanged();
        }

        var ownsRun = runOwner == group;
        // The group's work follows the Training tab's ledger only while its pictures train and it
        // owns the run.
        group.Work = pictures == LikenessPartState.Training && ownsRun ? training?.Work : null;
        foreach (var item in group.Items)
        {
            // Training is inert for a group that does not own the run, naming the owner when it is
            // known. Scenes is inert until the pictures are Ready, and then carries the Scenes
            // tab's own reason, which may be null. E.g. B while A trains reads "Training shows A's
            // run until it ends."
            string? reason = item.Kind switch
            {
                LikenessItemKind.Training when !ownsRun => runOwner is not null
                    ? $"Training shows {runOwner.Name}'s run until it ends."
                    : "Training shows another likeness's run until it ends.",
                LikenessItemKind.Scenes => pictures == LikenessPartState.Ready
                    ? scenes?.Reason
                    : $"Scenes opens once {group.Name} is trained.",
                _ => null,
            };
            item.IsInert = reason is not null;
            item.Reason = reason;
        }
    }

    /// <summary>
    /// Marks only within the chosen group. The group itself is marked when photographs was opened
    /// from it; otherwise the entry whose tab is current is marked. Add pictures is never marked,
    /// although it maps to photographs. The head tab loses its mark while the group holds it.
    /// </summary>
    private void RefreshMarks()
    {
        var current = Current;
        var onPhotographs = current is not null && current == Tabs[0];
        if (!onPhotographs) _photographsFromGroup = false;
        var groupMarked = HasGroups && onPhotographs && _photographsFromGroup;
        foreach (var group in Groups)
        {
            group.IsSelected = group.IsChosen && groupMarked;
            foreach (var item in group.Items)
            {
                item.IsSelected = group.IsChosen && current is not null &&
                                  item.Kind != LikenessItemKind.AddPictures && TabFor(item) == current;
                // The badge is hidden on the selected Training entry, since its screen already
                // shows the work.
                item.ShowsWorkBadge = item.Kind == LikenessItemKind.Training && group.Work is not null && !item.IsSelected;
            }
        }
        if (onPhotographs) Tabs[0].IsSelected = !groupMarked;
    }

    /// <summary>
    /// Add pictures has no tab of its own and maps to photographs through the default arm.
    /// </summary>
    private WorkTab? TabFor(LikenessMenuItem item) => item.Kind switch
    {
        LikenessItemKind.Training => TabById(TrainingTabId),
        LikenessItemKind.Scenes => TabById(ScenesTabId),
        LikenessItemKind.Voice => TabById(VoiceTabId),
        LikenessItemKind.AddVoice => TabById(AddVoiceTabId),
        _ => Tabs[0],
    };

    /// <summary>
    /// A group without pictures opens its first voice entry, Voice or Add voice. A legacy group
    /// opens Scenes. The rest open photographs, marked as opened from the group. An inert entry
    /// makes this return false.
    /// </summary>
    private bool SelectGroup(LikenessGroup? group)
    {
        if (group is null) return false;
        if (!group.HasPictures)
        {
            var voice = group.Items.FirstOrDefault(item => item.Kind is LikenessItemKind.Voice or LikenessItemKind.AddVoice);
            return voice is not null && SelectItem(voice);
        }
        if (group.Entry.IsLegacy)
        {
            var scenes = group.Items.FirstOrDefault(item => item.Kind == LikenessItemKind.Scenes);
            return scenes is not null && SelectItem(scenes);
        }
        return Open(group, Tabs[0], true);
    }

    private bool SelectItem(LikenessMenuItem? item)
    {
        if (item is null || item.IsInert) return false;
        if (item.Kind == LikenessItemKind.AddPictures)
        {
            // Photographs opens first, and only then is the pictures part added, so a refused open
            // adds nothing.
            if (!Open(item.Group, Tabs[0], true)) return false;
            _likenesses?.AddPart(item.Group.LikenessId, LikenessParts.Pictures);
            return true;
        }
        return Open(item.Group, TabFor(item), false);
    }

    /// <summary>
    /// Availability is checked before the likeness is chosen, so a withheld tab leaves the chosen
    /// likeness as it was. The registry choice must succeed before a voice screen is pointed at the
    /// likeness and the tab opens. Groups refresh afterwards whatever Select returns.
    /// </summary>
    private bool Open(LikenessGroup group, WorkTab? tab, bool fromGroup)
    {
        if (tab is null || !tab.IsOpen) return false;
        if (AvailabilityOf(tab) is { IsAvailable: false, Reason: { } withheld })
        {
            SayWithheld(withheld);
            return false;
        }
        if (!ChooseLikeness(group)) return false;
        if (tab.Id is VoiceTabId or AddVoiceTabId && tab.Content is IFollowsLikeness follower)
            follower.FollowLikeness(group.LikenessId, group.Name);
        _photographsFromGroup = fromGroup && tab == Tabs[0];
        var opened = Select(tab);
        RefreshGroups();
        return opened;
    }

    /// <summary>Voice screens already built follow the chosen likeness.</summary>
    private void NameTheVoiceStandIns()
    {
        // Only voice part tabs that are already built are updated; Open points a voice screen at
        // its likeness when it is opened.
        var chosen = Groups.FirstOrDefault(group => group.IsChosen);
        if (chosen is null) return;
        foreach (var tab in _partTabs)
        {
            if (tab.Id is VoiceTabId or AddVoiceTabId && tab.IsBuilt && tab.Content is IFollowsLikeness follower)
                follower.FollowLikeness(chosen.LikenessId, chosen.Name);
        }
    }

    /// <summary>
    /// Refreshes first so a likeness just added to the registry can be found. Returns false if it
    /// has no Voice entry; Add voice does not count.
    /// </summary>
    public bool OpenVoiceOf(string likenessId)
    {
        RefreshGroups();
        var voice = GroupOf(likenessId)?.Items.FirstOrDefault(item => item.Kind == LikenessItemKind.Voice);
        return voice is not null && SelectItem(voice);
    }

    internal VoiceViewModel? OpenVoiceScreenOf(string likenessId) =>
        OpenVoiceOf(likenessId) ? TabById(VoiceTabId)?.Content as VoiceViewModel : null;

    private bool ChooseLikeness(LikenessGroup group)
    {
        // Without a registry nothing can be chosen, so every likeness navigation fails quietly.
        if (_likenesses is null) return false;
        if (_likenesses.Choose(group.LikenessId)) return true;
        // A false from Choose leaves the current likeness in place; the user is told, and the
        // screen does not change.
        SayWithheld($"The likeness on screen could not be saved, so Calletec stayed on it rather than open {group.Name}.");
        return false;
    }

    /// <summary>
    /// A read failure gives an empty set, so new groups start unfolded. Only IOException is caught
    /// here.
    /// </summary>
    private HashSet<string> CollapsedIds()
    {
        try
        {
            return new HashSet<string>(_settings?.CollapsedLikenesses ?? [], StringComparer.OrdinalIgnoreCase);
        }
        catch (IOException)
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Writes the full list of folded ids each time. Input/output and access failures are
    /// swallowed, so folds stay on screen but unsaved.
    /// </summary>
    private void KeepCollapsed()
    {
        if (_settings is null) return;
        try
        {
            _settings.CollapsedLikenesses = [.. Groups.Where(group => group.IsCollapsed).Select(group => group.LikenessId)];
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static void RefreshExamineRecordIfSettings(WorkTab tab)
    {
        if (string.Equals(tab.Id, "settings", StringComparison.Ordinal) && tab.IsBuilt &&
            tab.Content is SettingsViewModel settings)
            settings.RefreshExamineRecord();
    }
}
