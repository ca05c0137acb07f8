/*
 * Where Calletec Cloud jobs run, as Settings shows it: renders in Europe only or on the fastest
 * region available, kept in the placement store; trainings always stay in the account's home
 * region, which the line above the choice says.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Sections.CloudGpu;
using Calletec.Core.Cloud;

namespace DradeDor.Sections.CloudRegion;

/// <summary>The Settings row for where Calletec Cloud jobs run.</summary>
public sealed class WhereJobsRunViewModel : ObservableObject, IDisposable
{
    private readonly ICalletecCloudPlacementStore? _placement;
    private readonly CloudHomeRegionSource? _homeRegion;

    public WhereJobsRunViewModel(ICalletecCloudPlacementStore? placement, CloudHomeRegionSource? homeRegion)
    {
        _placement = placement;
        _homeRegion = homeRegion;
        if (_placement is not null)
            _placement.EuropeOnlyChanged += OnChanged;
        if (_homeRegion is not null)
            _homeRegion.PropertyChanged += OnHomeRegionChanged;
    }

    /// <summary>The render choice is offered only where a placement can be kept.</summary>
    public bool ShowRenderChoice => _placement is not null;

    public bool IsEuropeOnly
    {
        get => _placement?.EuropeOnly ?? true;
        set
        {
            if (_placement is null || value == _placement.EuropeOnly)
                return;
            _placement.SetEuropeOnly(value);
        }
    }

    public bool IsFastestAvailable
    {
        get => !IsEuropeOnly;
        set => IsEuropeOnly = !value;
    }

    /// <summary>Where trainings run: always in the account's home region.</summary>
    public string TrainingLockedText => _homeRegion?.Current is { } region and not CloudHomeRegion.Unknown
        ? $"Trainings always run in {CloudRegionCopy.RegionName(region)}, your account's home region."
        : "Trainings always run in your account's home region.";

    private void OnChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(IsEuropeOnly));
        OnPropertyChanged(nameof(IsFastestAvailable));
    }

    private void OnHomeRegionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        OnPropertyChanged(nameof(TrainingLockedText));

    public void Dispose()
    {
        if (_placement is not null)
            _placement.EuropeOnlyChanged -= OnChanged;
        if (_homeRegion is not null)
            _homeRegion.PropertyChanged -= OnHomeRegionChanged;
    }
}
