/*
 * The view models of the cloud region screens: the country field, the first use with its
 * agreement, the busy home region, the region badge, the "not offered here" screen and the credit
 * agreement. Settings builds each one for its region screen.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calletec.Core.Cloud;

namespace DradeDor.Sections.CloudRegion;

/// <summary>The country the owner says they are in.</summary>
public sealed partial class CloudCountryFieldViewModel : ObservableObject
{
    private readonly Action<string>? _keep;

    [ObservableProperty]
    private string _country;

    /// <param name="country">The country already known, or null.</param>
    /// <param name="keep">Called with the country whenever it is changed.</param>
    public CloudCountryFieldViewModel(string? country, Action<string>? keep)
    {
        _country = country ?? "";
        _keep = keep;
    }

    partial void OnCountryChanged(string value) => _keep?.Invoke(value.Trim());
}

/// <summary>The owner's acceptance of the cloud agreement before a first or paid run.</summary>
public sealed partial class CloudAgreementViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanContinue))]
    private bool _isAccepted;

    public bool CanContinue => IsAccepted;
}

/// <summary>The first use of Calletec Cloud: what it does with data, and the agreement before credits are bought.</summary>
public sealed partial class CloudFirstUseViewModel : ObservableObject
{
    private readonly Action? _buyCredits;

    public CloudFirstUseViewModel(string country, Action? buyCredits, CloudHomeRegion homeRegion)
    {
        ArgumentNullException.ThrowIfNull(country);
        _buyCredits = buyCredits;
        HomeRegion = homeRegion;
        DataUseSummary = homeRegion is CloudHomeRegion.Unknown
            ? "Your photographs go to Calletec Cloud for the run and come back as your likeness."
            : $"Your photographs go to Calletec Cloud in {CloudRegionCopy.RegionName(homeRegion)} for the run and come back as your likeness.";
        FirstUse = this;
    }

    public CloudHomeRegion HomeRegion { get; }

    public string DataUseSummary { get; }

    /// <summary>The screen binds its agreement through this name.</summary>
    public CloudFirstUseViewModel FirstUse { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanBuyCredits))]
    private bool _hasAccepted;

    public bool CanBuyCredits => HasAccepted;

    [RelayCommand(CanExecute = nameof(CanBuyCredits))]
    private void BuyCredits() => _buyCredits?.Invoke();
}

/// <summary>The account's home region is busy: wait for it, or run a render elsewhere.</summary>
public sealed partial class CloudBusyRegionViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _alwaysUseFastestRegion;

    public CloudBusyRegionViewModel(CloudHomeRegion homeRegion)
    {
        HomeRegion = homeRegion;
    }

    public CloudHomeRegion HomeRegion { get; }

    public string BusyMessage => $"Calletec Cloud is busy in {CloudRegionCopy.RegionName(HomeRegion)} right now.";

    /// <summary>Another region is offered only to an account whose home is Europe.</summary>
    public bool ShowAlternativeRegion => HomeRegion == CloudHomeRegion.Europe;
}

/// <summary>The region a job runs in, as a badge.</summary>
public sealed class CloudRegionBadgeViewModel(string region)
{
    public string Region { get; } = region ?? throw new ArgumentNullException(nameof(region));
}

/// <summary>Calletec Cloud is not offered in the owner's country.</summary>
public sealed partial class CloudNotOfferedViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _willBeTold;

    public CloudNotOfferedViewModel(string country, bool willBeTold)
    {
        ArgumentNullException.ThrowIfNull(country);
        Country = country;
        _willBeTold = willBeTold;
    }

    public string Country { get; }

    public string Message => $"Calletec Cloud is not offered in {Country} yet.";

    public string Detail => WillBeTold
        ? "We will tell you when it launches there. Until then, Calletec works on this computer."
        : "Until then, Calletec works on this computer.";

    partial void OnWillBeToldChanged(bool value) => OnPropertyChanged(nameof(Detail));

    [RelayCommand]
    private void NotifyMe() => WillBeTold = true;
}

/// <summary>The agreement asked before a cloud run that costs credits.</summary>
public sealed class CloudCreditAgreementViewModel
{
    public CloudCreditAgreementViewModel(string country, Action? onContinue)
    {
        ArgumentNullException.ThrowIfNull(country);
        Country = country;
        OnContinue = onContinue;
    }

    public string Country { get; }

    public Action? OnContinue { get; }

    public CloudAgreementViewModel Agreement { get; } = new();
}
