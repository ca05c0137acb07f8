/*
 * What a run on a rented card shows of that card: whether the run is rented at all, the card asked
 * for and the one confirmed, its data centre, the stage the run is at and how long it has waited
 * there, and whether no card of the asked kind came free. Enter starts following a rented run;
 * Apply reads each progress report and says what changed; Clear forgets the run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Calletec.Infrastructure.Jobs;

namespace DradeDor.Controls;

/// <summary>The work a rented card does.</summary>
public enum RentedWork
{
    Training,
    Rendering,
}

/// <summary>What one progress report changed in the readout.</summary>
[Flags]
public enum RentedReadoutChange
{
    None = 0,
    Entered = 1,
    Left = 2,
    Ended = 4,
    StageChanged = 8,
    CardChanged = 16,
}

public sealed class RentedMachineReadoutViewModel : ObservableObject
{
    private readonly TimeProvider _clock;
    private readonly RentedWork _work;
    private bool _isRented;
    private string? _requestedCard;
    private string? _card;
    private string? _dataCentre;
    private string? _providerId;
    private RentedRunStage? _stage;
    private DateTimeOffset? _stageBegan;
    private bool _noCardFree;

    public RentedMachineReadoutViewModel(TimeProvider clock, RentedWork work)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _work = work;
    }

    public bool IsRented => _isRented;

    public string? CloudGpuProviderId => _providerId;

    public RentedRunStage? Stage => _stage;

    /// <summary>The card the run was asked to rent.</summary>
    public string? RequestedCard => _requestedCard;

    /// <summary>The card the provider confirmed, or null before it did.</summary>
    public string? Card => _card;

    public string? CardName => _card is null ? null : RentedRunCopy.ShortName(_card) ?? _card.Trim();

    public string? DataCentre => _dataCentre;

    public bool HasCard => _card is not null;

    public bool IsWaiting => _stage == RentedRunStage.Queued;

    public bool IsNoCardFree => _isRented && _noCardFree;

    public string? NoCardFreeSentence => IsNoCardFree ? RentedRunCopy.NoCardFreeFact(_card ?? _requestedCard, Waited) : null;

    /// <summary>How long the run has been at its current stage, or null outside a rented run.</summary>
    public TimeSpan? Waited => _isRented && _stageBegan is { } began ? _clock.GetUtcNow() - began : null;

    public string StageText => _stage switch
    {
        RentedRunStage.Queued => "Waiting for a card",
        RentedRunStage.Starting => "Starting the card",
        RentedRunStage.Running => _work == RentedWork.Training ? "Training on the card" : "Making pictures on the card",
        RentedRunStage.Sending => "Sending the photographs",
        RentedRunStage.PreparingStore => "Preparing the store",
        RentedRunStage.Collecting => "Bringing the results back",
        RentedRunStage.RemovingStore => "Removing the store",
        RentedRunStage.StoreStanding => "Done on the card",
        RentedRunStage.StoreStays => "Ended on the card; the store stays",
        _ => "Renting a card",
    };

    /// <summary>The stage, with the card and its data centre once known; null outside a rented run.</summary>
    public string? StateLine
    {
        get
        {
            if (!_isRented)
                return null;
            var line = StageText;
            if (CardName is { } card)
                line += " · " + card;
            if (_dataCentre is { Length: > 0 } place)
                line += " · " + place;
            if (IsWaiting && Waited is { } waited)
                line += " · " + RentedRunCopy.Waited(waited);
            return line;
        }
    }

    /// <summary>Starts following a rented run; false when one is already followed.</summary>
    public bool Enter(string? requestedCard, int? storeDataCentresCarrying = null, string? providerId = null)
    {
        if (_isRented)
            return false;
        _isRented = true;
        _requestedCard = string.IsNullOrWhiteSpace(requestedCard) ? null : requestedCard.Trim();
        _providerId = providerId;
        _stageBegan = _clock.GetUtcNow();
        RaiseAll();
        return true;
    }

    /// <summary>Reads one progress report of the run.</summary>
    public RentedReadoutChange Apply(JobProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        var change = RentedReadoutChange.None;
        var rentedReport = progress.RentedStage is not null || progress.RentedCard is not null;
        if (!rentedReport)
        {
            if (_isRented && progress.WorkerId is null && progress.GpuPool is null)
            {
                Clear();
                return RentedReadoutChange.Left;
            }
            return change;
        }

        if (!_isRented)
        {
            _isRented = true;
            _stageBegan = _clock.GetUtcNow();
            change |= RentedReadoutChange.Entered;
        }
        if (progress.RentedStage is { } stage && stage != _stage)
        {
            _stage = stage;
            _stageBegan = _clock.GetUtcNow();
            change |= RentedReadoutChange.StageChanged;
            if (stage is RentedRunStage.StoreStanding or RentedRunStage.StoreStays)
                change |= RentedReadoutChange.Ended;
        }
        if (progress.RentedCard is { Length: > 0 } card && !string.Equals(card, _card, StringComparison.Ordinal))
        {
            _card = card;
            change |= RentedReadoutChange.CardChanged;
        }
        if (progress.RentedDataCentre is { Length: > 0 } place && !string.Equals(place, _dataCentre, StringComparison.Ordinal))
        {
            _dataCentre = place;
            change |= RentedReadoutChange.CardChanged;
        }
        if (progress.RentedNoWorkerConfirmed != _noCardFree)
        {
            _noCardFree = progress.RentedNoWorkerConfirmed;
            change |= RentedReadoutChange.StageChanged;
        }
        if (change != RentedReadoutChange.None)
            RaiseAll();
        return change;
    }

    /// <summary>Re-reads the waited time and the lines built on it.</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(Waited));
        OnPropertyChanged(nameof(StateLine));
        OnPropertyChanged(nameof(NoCardFreeSentence));
    }

    public void Clear()
    {
        _isRented = false;
        _requestedCard = null;
        _card = null;
        _dataCentre = null;
        _providerId = null;
        _stage = null;
        _stageBegan = null;
        _noCardFree = false;
        RaiseAll();
    }

    private void RaiseAll() => OnPropertyChanged(string.Empty);
}
