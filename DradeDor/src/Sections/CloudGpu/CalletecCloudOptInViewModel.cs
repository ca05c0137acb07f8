/*
 * The owner's Calletec Cloud switch and account facts: turned on or off through the opt-in store,
 * the allowance read from the service, and the home region the account's jobs run in.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Navigation;
using Calletec.Core.Cloud;

namespace DradeDor.Sections.CloudGpu;

/// <summary>Whether Calletec Cloud is on, what the account holds and where its jobs run.</summary>
public sealed partial class CalletecCloudOptInViewModel : ObservableObject
{
    public string EuropeOnlyTitle => "Run my jobs in Europe only";

    private readonly ICalletecCloudOptInStore _store;
    private readonly ICalletecCloudAllowance? _allowance;
    private readonly CloudHomeRegionSource? _homeRegion;
    private readonly IUiDispatcher? _dispatcher;

    [ObservableProperty]
    private CalletecCloudAllowanceSnapshot? _allowanceSnapshot;

    [ObservableProperty]
    private bool _allowanceFailed;

    [ObservableProperty]
    private bool _allowanceSettled;

    public CalletecCloudOptInViewModel(
        ICalletecCloudOptInStore store,
        ICalletecCloudAllowance? allowance = null,
        CloudHomeRegionSource? homeRegion = null,
        IUiDispatcher? dispatcher = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        _allowance = allowance;
        _homeRegion = homeRegion;
        _dispatcher = dispatcher;
        _store.Changed += (_, _) => Post(OnOptInChanged);
        if (_homeRegion is not null)
            _homeRegion.PropertyChanged += (_, _) => Post(OnHomeRegionChanged);
    }

    /// <summary>Raised after the switch moved.</summary>
    public event EventHandler? Changed;

    public bool IsOptedIn => _store.IsOptedIn;

    public bool CanTurnOn => !_store.IsOptedIn;

    /// <summary>Whether the account's home region is known, so the screen can say where jobs run.</summary>
    public bool HasPlacement => _homeRegion?.Current is not null;

    public bool IsNorthAmericaHome => _homeRegion?.Current == CloudHomeRegion.NorthAmerica;

    /// <summary>
    /// The home region is the account's, decided by Calletec Cloud; no choice of it is kept on this
    /// computer, so the Europe-only row is not offered.
    /// </summary>
    public bool IsEuropeOnlyAvailable => false;

    public string? EuropeOnlyWaitText => null;

    public bool EuropeOnly
    {
        get => _homeRegion?.Current == CloudHomeRegion.Europe;
        set { }
    }

    public IRelayCommand OptInCommand => TurnOnCommand;

    [RelayCommand]
    private void TurnOn() => _store.SetOptedIn(true);

    [RelayCommand]
    private void TurnOff() => _store.SetOptedIn(false);

    /// <summary>Reads the account's allowance; a failed read is kept as a failure the screen can retry.</summary>
    public async Task RefreshAllowanceAsync(CancellationToken cancellationToken = default)
    {
        if (_allowance is null)
        {
            Post(() => AllowanceSettled = true);
            return;
        }
        try
        {
            var snapshot = await _allowance.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
            Post(() =>
            {
                AllowanceFailed = false;
                AllowanceSettled = true;
                AllowanceSnapshot = snapshot;
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Post(() =>
            {
                AllowanceFailed = true;
                AllowanceSettled = true;
            });
        }
    }

    private void OnOptInChanged()
    {
        OnPropertyChanged(nameof(IsOptedIn));
        OnPropertyChanged(nameof(CanTurnOn));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnHomeRegionChanged()
    {
        OnPropertyChanged(nameof(HasPlacement));
        OnPropertyChanged(nameof(IsNorthAmericaHome));
        OnPropertyChanged(nameof(EuropeOnly));
    }

    private void Post(Action action)
    {
        if (_dispatcher is null || _dispatcher.CheckAccess())
            action();
        else
            _dispatcher.Post(action);
    }
}
