/*
 * The readout of work running on a rented card: whether the work is rented, the card asked for
 * and the card it got, where it is placed, the stage it has reached, and how long it has waited
 * for a card. Enter marks a run this process has just sent; Apply folds in each progress frame
 * and says what it changed; Clear forgets the run; Refresh re-reads the wait against the clock.
 */
using System.Globalization;
using Calletec.Infrastructure.Jobs;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Ceremony.Passage;

namespace DradeDor.Controls;

/// <summary>What a rented card is doing for one run.</summary>
public sealed partial class RentedMachineReadoutViewModel(TimeProvider clock, RentedWork work) : ObservableObject
{
    private long? _waitingSince;

    /// <summary>The work the card runs.</summary>
    public RentedWork Work { get; } = work;

    [ObservableProperty]
    private bool _isRented;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StageText), nameof(IsWaiting), nameof(StateLine))]
    private RentedRunStage? _stage;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCard), nameof(CardName), nameof(StateLine))]
    private string? _card;

    [ObservableProperty]
    private string? _requestedCard;

    [ObservableProperty]
    private string? _dataCentre;

    [ObservableProperty]
    private string? _cloudGpuProviderId;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NoCardFreeSentence))]
    private bool _isNoCardFree;

    [ObservableProperty]
    private TimeSpan? _waited;

    public bool HasCard => !string.IsNullOrWhiteSpace(Card);

    public string? CardName => HasCard ? Card : RequestedCard;

    /// <summary>Still waiting for a card to start the work.</summary>
    public bool IsWaiting => IsRented && Stage is null or RentedRunStage.Queued or RentedRunStage.Starting && !HasCard;

    public string? NoCardFreeSentence => IsNoCardFree
        ? "No rented card is free right now. The run waits for one, and nothing is charged while it waits."
        : null;

    public string? StageText => Stage switch
    {
        null => null,
        RentedRunStage.Queued => "Asking for a card",
        RentedRunStage.Starting => HasCard ? "Starting on the card" : "Asking for a card",
        RentedRunStage.Sending => "Sending your likeness",
        RentedRunStage.PreparingStore => "Setting up storage",
        RentedRunStage.Running => Work == RentedWork.Render ? "Making the scene" : "Training",
        RentedRunStage.Collecting => "Bringing the results back",
        RentedRunStage.RemovingStore => "Removing the storage",
        _ => "Finishing",
    };

    public string? StateLine => !IsRented
        ? null
        : CardName is { } card && StageText is { } stage
            ? string.Create(CultureInfo.CurrentCulture, $"{stage} on {card}.")
            : StageText;

    /// <summary>Marks a run this process has just sent to a rented card; true when the readout changed.</summary>
    public bool Enter(string? requestedCard, int? storeDataCentresCarrying, string? providerId)
    {
        if (IsRented && RequestedCard == requestedCard && CloudGpuProviderId == providerId) return false;
        IsRented = true;
        RequestedCard = requestedCard;
        CloudGpuProviderId = providerId;
        _waitingSince = clock.GetTimestamp();
        Waited = TimeSpan.Zero;
        return true;
    }

    /// <summary>Folds one progress frame in, and says what it changed.</summary>
    public RentedReadoutChange Apply(JobProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        var change = RentedReadoutChange.None;
        if (progress.RentedStage is { } stage)
        {
            if (!IsRented)
            {
                IsRented = true;
                _waitingSince = clock.GetTimestamp();
                change |= RentedReadoutChange.Entered;
            }
            if (Stage != stage)
            {
                Stage = stage;
                change |= RentedReadoutChange.StageChanged;
            }
        }
        else if (IsRented && progress.WorkerId is not null && !progress.Done && progress.Error is null && !progress.Cancelled)
        {
            Clear();
            return RentedReadoutChange.Left;
        }
        if (progress.RentedCard is { Length: > 0 } card && card != Card)
        {
            Card = card;
            change |= RentedReadoutChange.CardChanged;
        }
        if (progress.RentedDataCentre is { Length: > 0 } centre) DataCentre = centre;
        IsNoCardFree = IsRented && progress.RentedNoWorkerConfirmed;
        if (IsRented && (progress.Done || progress.Cancelled || progress.Error is not null)) change |= RentedReadoutChange.Ended;
        Refresh();
        return change;
    }

    /// <summary>Forgets the run.</summary>
    public void Clear()
    {
        IsRented = false;
        Stage = null;
        Card = null;
        RequestedCard = null;
        DataCentre = null;
        CloudGpuProviderId = null;
        IsNoCardFree = false;
        _waitingSince = null;
        Waited = null;
    }

    /// <summary>Re-reads how long the run has waited for a card.</summary>
    public void Refresh() =>
        Waited = _waitingSince is { } since && IsWaiting ? clock.GetElapsedTime(since) : null;
}
