/*
 * The run-place choice as ticks: anywhere, or one tick per region. Every tick writes a new
 * RunPlaceChoice to the store at once; the last region tick can't be taken away while anywhere is
 * off, because a rented run needs at least one place. Refresh reads the store again.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Calletec.Infrastructure.RunPod;

namespace DradeDor.Sections.CloudGpu.Views;

/// <summary>Where a rented run may be placed.</summary>
public sealed class RunPlaceChoiceViewModel : ObservableObject
{
    public const string Question = "Where may a rented run go?";

    public const string AnywhereLabel = "Anywhere RunPod has a place";

    public const string Sentence =
        "Your photographs and your likeness travel to the place the run goes, and are deleted there when the run ends.";

    private static readonly string[] OfferedRegions = [RunPlaceChoice.EuropeRegion];

    private readonly IRunPlaceChoiceStore _store;
    private readonly string? _country;

    public RunPlaceChoiceViewModel(IRunPlaceChoiceStore store, string? country = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        _country = country ?? RegionInfo.CurrentRegion.TwoLetterISORegionName;
        Refresh();
    }

    /// <summary>The kept choice, or the default for this computer's country while none is kept.</summary>
    public RunPlaceChoice Choice => _store.Choice ?? RunPlaceChoice.DefaultFor(_country);

    public bool AnywhereTicked
    {
        get => Choice.Anywhere;
        set
        {
            if (value == Choice.Anywhere)
                return;
            Keep(Choice.WithAnywhere(value, RunPlaceChoice.EuropeRegion));
        }
    }

    public bool AnywhereEnabled => true;

    public ObservableCollection<RunPlaceRegionOptionViewModel> Regions { get; } = [];

    /// <summary>Said when the one ticked region can't be taken away.</summary>
    public string? OnlyTickLine =>
        !Choice.Anywhere && Choice.Regions.Count == 1
            ? "One place stays ticked: tick another, or anywhere, to take this one away."
            : null;

    /// <summary>Said while the run is kept to some places only.</summary>
    public string? WaitLine =>
        Choice.Anywhere ? null : "With fewer places a run may wait longer for a free card.";

    public string LiveLine => RunPlaceChoiceCopy.Live(Choice);

    /// <summary>Reads the store again and repaints every tick.</summary>
    public void Refresh()
    {
        var choice = Choice;
        var regions = OfferedRegions.Concat(choice.Regions).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        Regions.Clear();
        foreach (var region in regions)
        {
            var ticked = choice.Ticks(region);
            Regions.Add(new RunPlaceRegionOptionViewModel(
                this,
                region,
                ticked,
                !(ticked && !choice.Anywhere && choice.Regions.Count == 1)));
        }
        OnPropertyChanged(nameof(AnywhereTicked));
        OnPropertyChanged(nameof(OnlyTickLine));
        OnPropertyChanged(nameof(WaitLine));
        OnPropertyChanged(nameof(LiveLine));
    }

    internal void Tick(string region, bool ticked) => Keep(Choice.WithRegion(region, ticked));

    private void Keep(RunPlaceChoice choice)
    {
        _store.Choice = choice;
        Refresh();
    }
}

/// <summary>One region's tick.</summary>
public sealed class RunPlaceRegionOptionViewModel : ObservableObject
{
    private readonly RunPlaceChoiceViewModel _owner;
    private readonly string _region;

    internal RunPlaceRegionOptionViewModel(RunPlaceChoiceViewModel owner, string region, bool ticked, bool enabled)
    {
        _owner = owner;
        _region = region;
        IsTicked = ticked;
        IsEnabled = enabled;
    }

    public string Label => RunPlaceChoiceCopy.RegionName(_region);

    public string HelpText => $"Lets a rented run go to RunPod places in {Label}.";

    public bool IsEnabled { get; }

    public bool IsTicked
    {
        get;
        set
        {
            if (value == field)
                return;
            field = value;
            _owner.Tick(_region, value);
        }
    }
}
