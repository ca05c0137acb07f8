/*
 * One tab of the work shell: its id and label, the builder that makes its screen on first showing,
 * and the gate that says whether it may open yet. A gate once open stays open (RefreshGate is only
 * asked of tabs that never opened). A tab may also be stood in for by another screen for a while
 * (the cloud run on Training), which then gives the tab its content and title. TabGates holds the
 * gates the work tabs share.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Navigation;

namespace DradeDor.Sections.Work;

/// <summary>One tab of the work shell, its screen built on first showing.</summary>
public sealed partial class WorkTab : ObservableObject
{
    private readonly Func<object> _build;
    private readonly Func<bool> _gate;
    private readonly string _closedReason;
    private readonly bool _listedWhileShut;
    private readonly string? _tabTitle;
    private readonly Func<object?>? _stands;
    private readonly string? _standInTitle;
    private object? _built;

    /// <param name="id">The tab's id, which Show and the rail's entries name.</param>
    /// <param name="label">The label on the rail.</param>
    /// <param name="build">Makes the tab's screen, once.</param>
    /// <param name="gate">Whether the tab may open yet.</param>
    /// <param name="closedReason">What the tab says while its gate is shut.</param>
    /// <param name="icon">The rail icon's id, if any.</param>
    /// <param name="listedWhileShut">False keeps the tab off the rail until its gate opens.</param>
    /// <param name="tabTitle">The screen's title, when it differs from the label.</param>
    /// <param name="stands">The screen standing in for the tab's own, or null while none does.</param>
    /// <param name="standInTitle">The title while a stand-in shows.</param>
    public WorkTab(
        string id,
        string label,
        Func<object> build,
        Func<bool> gate,
        string closedReason,
        string? icon = null,
        bool listedWhileShut = true,
        string? tabTitle = null,
        Func<object?>? stands = null,
        string? standInTitle = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(build);
        ArgumentNullException.ThrowIfNull(gate);
        Id = id;
        Title = label;
        Icon = icon;
        _build = build;
        _gate = gate;
        _closedReason = closedReason;
        _listedWhileShut = listedWhileShut;
        _tabTitle = tabTitle;
        _stands = stands;
        _standInTitle = standInTitle;
        HasOpened = gate();
    }

    public string Id { get; }

    /// <summary>The tab's own label.</summary>
    public string Title { get; }

    public string? Icon { get; }

    /// <summary>True once the gate has opened; it stays open after.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpen), nameof(IsListed), nameof(Reason), nameof(Available), nameof(UnavailableHint))]
    public partial bool HasOpened { get; private set; }

    public bool IsOpen => HasOpened;

    /// <summary>Shown on the rail: an open tab, or a shut one that is listed while shut.</summary>
    public bool IsListed => IsOpen || _listedWhileShut;

    /// <summary>Why the tab is shut; null while it is open.</summary>
    public string? Reason => IsOpen ? null : _closedReason;

    public bool Available => IsOpen;

    public string? UnavailableHint => Reason;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>The work going on for this tab, or null.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveWork))]
    public partial EffortLedgerViewModel? Work { get; set; }

    public bool HasActiveWork => Work is not null;

    /// <summary>When true the rail shows the label even if the screen names its tab.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Label))]
    public partial bool KeepsLabel { get; set; }

    /// <summary>The label on the rail: the screen's own name for its tab unless the tab keeps its label.</summary>
    public string Label =>
        !KeepsLabel && _built is INamesItsTab named && !string.IsNullOrWhiteSpace(named.TabName) ? named.TabName : Title;

    /// <summary>True once the tab's own screen has been built.</summary>
    public bool IsBuilt => _built is not null;

    /// <summary>The screen shown: a stand-in while one stands, else the tab's own, built on first asking.</summary>
    public object Content
    {
        get
        {
            if (_stands?.Invoke() is { } standIn) return standIn;
            if (_built is null)
            {
                _built = _build();
                if (_built is INamesItsTab named) named.PropertyChanged += OnScreenNamed;
                OnPropertyChanged(nameof(IsBuilt));
                OnPropertyChanged(nameof(Label));
            }
            return _built;
        }
    }

    /// <summary>The title over the open screen.</summary>
    public string DisplayTitle =>
        _stands?.Invoke() is not null && _standInTitle is not null ? _standInTitle : _tabTitle ?? Label;

    /// <summary>Asks the gate again; a gate once open is not asked again.</summary>
    public void RefreshGate()
    {
        if (!HasOpened && _gate()) HasOpened = true;
    }

    /// <summary>Tells the tab its stand-in came or went.</summary>
    public void StandInChanged()
    {
        OnPropertyChanged(nameof(Content));
        OnPropertyChanged(nameof(DisplayTitle));
    }

    private void OnScreenNamed(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null or nameof(INamesItsTab.TabName))
        {
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(DisplayTitle));
        }
    }
}

/// <summary>The gates the work tabs share.</summary>
public static class TabGates
{
    /// <summary>The photographs screen is always open.</summary>
    public static bool Photographs() => true;

    /// <summary>Scenes opens once a version has finished its run.</summary>
    public static bool Scenes(int completedVersions) => completedVersions > 0;
}
