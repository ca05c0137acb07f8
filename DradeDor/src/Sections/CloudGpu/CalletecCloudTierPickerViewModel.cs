/*
 * The Calletec Cloud tiers as a pick list: read once from the tier catalogue, each row showing its
 * name and price per job, the ticked row being the tier kept in the selection store.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Navigation;
using Calletec.Core.Cloud;

namespace DradeDor.Sections.CloudGpu;

/// <summary>Which Calletec Cloud tier a job runs on.</summary>
public sealed partial class CalletecCloudTierPickerViewModel : ObservableObject
{
    private readonly ICalletecCloudTierCatalog _catalog;
    private readonly ICalletecCloudTierSelectionStore? _selection;
    private readonly IUiDispatcher? _dispatcher;

    [ObservableProperty]
    private string? _readLine;

    public CalletecCloudTierPickerViewModel(
        ICalletecCloudTierCatalog catalog,
        ICalletecCloudTierSelectionStore? selection = null,
        IUiDispatcher? dispatcher = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        _catalog = catalog;
        _selection = selection;
        _dispatcher = dispatcher;
    }

    public ObservableCollection<CalletecCloudTierOptionViewModel> Tiers { get; } = [];

    public string? SelectedTierId => _selection?.SelectedTierId;

    /// <summary>Reads the tiers from the catalogue; a catalogue that does not answer leaves a line saying so.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<CalletecCloudTier> tiers;
        try
        {
            tiers = await _catalog.GetTiersAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Post(() => ReadLine = "Calletec Cloud did not list its tiers. Try again later.");
            return;
        }
        Post(() =>
        {
            Tiers.Clear();
            foreach (var tier in tiers)
                Tiers.Add(new CalletecCloudTierOptionViewModel(this, tier, tier.TierId == SelectedTierId));
            ReadLine = Tiers.Count == 0 ? "Calletec Cloud offers no tier yet." : null;
        });
    }

    internal void Choose(CalletecCloudTierOptionViewModel chosen)
    {
        _selection?.SetTier(chosen.Id);
        foreach (var tier in Tiers)
            tier.Show(ReferenceEquals(tier, chosen));
        OnPropertyChanged(nameof(SelectedTierId));
    }

    private void Post(Action action)
    {
        if (_dispatcher is null || _dispatcher.CheckAccess())
            action();
        else
            _dispatcher.Post(action);
    }
}

/// <summary>One tier in the pick list.</summary>
public sealed class CalletecCloudTierOptionViewModel : ObservableObject
{
    private readonly CalletecCloudTierPickerViewModel _owner;
    private bool _isSelected;

    internal CalletecCloudTierOptionViewModel(CalletecCloudTierPickerViewModel owner, CalletecCloudTier tier, bool selected)
    {
        _owner = owner;
        Id = tier.TierId;
        Label = tier.DisplayName;
        PriceLine = string.Create(CultureInfo.InvariantCulture, $"${tier.PricePerJobUsd:0.00} a job");
        _isSelected = selected;
    }

    public string Id { get; }

    public string Label { get; }

    public string PriceLine { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (value && !_isSelected)
                _owner.Choose(this);
        }
    }

    internal void Show(bool selected) => SetProperty(ref _isSelected, selected, nameof(IsSelected));
}
