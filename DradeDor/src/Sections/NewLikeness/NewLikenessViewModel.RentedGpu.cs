/*
 * Decides whether a choice of rented graphics card is shown, and what its lines say. It reads the
 * catalogue services, the cards read so far, the held pick and the account's credit coverage.
 * Everything gates on OffersRentedCardChoice: when it is false, the card list is empty, the
 * selection reads null and every line is null. A held pick is a card the person chose that is not
 * free. It keeps the picker visible and swaps the quiet one-card line for a prompt to choose
 * again. Setting SelectedRentedCard records it for the submit, updates the credit and, under a
 * held pick, the pick-related properties, then the estimate.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Calletec.Core.Training;
using Calletec.Infrastructure.RunPod;

namespace DradeDor.Sections.NewLikeness;

public sealed partial class NewLikenessViewModel
{
    /// <summary>Whether the person can be offered a choice of card to rent (Q.94).</summary>
    public bool OffersRentedCardChoice =>
        ShowsExecutionChoice
        && _gpuCatalogue is not null
        && _dataCentres is not null
        && _s3Hosts is not null
        && _places is not null
        // Only where training runs on a rented graphics card.
        && TrainsOnARentedGpu
        && OffersRentedGpu
        && !IsCalletecCloudTrainReady;

    /// <summary>The cards the person can choose between to rent.</summary>
    public IReadOnlyList<RentedCardOption> RentedCards =>
        OffersRentedCardChoice ? _rentedCards : NoRentedCards;

    /// <summary>Whether there are any cards to choose between.</summary>
    public bool HasRentedCards => RentedCards.Count > 0;

    /// <summary>
    /// Whether the picker is to be seen at all (Q.104): two cards or more to choose between,
    /// or a held pick with any card to choose.
    /// </summary>
    public bool ShowsRentedCardPicker =>
        OffersRentedCardChoice
        && (RentedCards.Count > 1 || _rentedCardHeldForAPick is not null && RentedCards.Count > 0);

    /// <summary>
    /// The quiet line naming the one card on offer (Q.94), when there is nothing to choose
    /// between and nothing else to say about it.
    /// </summary>
    public string? RentedCardQuietLine =>
        OffersRentedCardChoice
        && !_isReadingRentedCards
        && _rentedCardsFailure is null
        && _rentedCardsPinRefusal is null
        // A held pick says what it is holding itself (Q.104).
        && _rentedCardHeldForAPick is null
        && _rentedCards.Count == 1
        ? _selectedRentedCard?.Line
        : null;

    /// <summary>
    /// What a held pick asks the person (Q.104): the card they chose is not free, so they
    /// are to choose another.
    /// </summary>
    public string? RentedCardPickPrompt =>
        OffersRentedCardChoice
        && !_isReadingRentedCards
        && _rentedCardsFailure is null
        && _rentedCardsPinRefusal is null
        && _rentedCardHeldForAPick is { } picked
        && _selectedRentedCard is null
        && _rentedCards.Count > 0
            ? PickACardLine(picked)
            : null;

    /// <summary>The pick boundary's own framing, about the card the person had chosen.</summary>
    internal static string PickACardLine(string chosenCardName) =>
        string.Concat("Your ", chosenCardName, " is not free right now. Choose a card.");

    /// <summary>
    /// The line about the model the rented card still has to fetch (Q.97), or <c>null</c>
    /// when there is nothing to say.
    /// </summary>
    public string? RentedModelFetchLine
    {
        get
        {
            // The fetch line follows the default card (the cheapest, first in the list), not the
            // selected one. It is null when that card has no fetch, or when no choice is offered
            // and RentedCards is empty.
            var fetch = RentedCards.FirstOrDefault()?.Fetch;
            return fetch is null ? null : TrainingExecutionChoiceCopy.ModelFetchLine(fetch);
        }
    }

    /// <summary>
    /// What the account's credit says about the chosen card (Q.97): enough in hand, or
    /// short. Silent while there is no coverage to speak of.
    /// </summary>
    public string? RentedCreditLine
    {
        get
        {
            // No coverage means no credit line, and ShowsRentedCredit turns false with it.
            var coverage = RentedCreditCoverage();
            if (coverage is null) return null;
            // CoversOne picks between the covered and short wording. Both wordings carry the
            // available balance and the required credit, in dollars.
            return coverage.CoversOne
                ? TrainingExecutionChoiceCopy.RentedCreditCovers(
                    coverage.AvailableBalanceUsd,
                    coverage.RequiredCreditUsd)
                : TrainingExecutionChoiceCopy.RentedCreditShort(
                    coverage.AvailableBalanceUsd,
                    coverage.RequiredCreditUsd);
        }
    }

    /// <summary>
    /// Whether the credit in hand falls short for the chosen card (Q.97).
    /// </summary>
    public bool RentedCreditIsShort =>
        RentedCreditCoverage() is { CoversOne: false };

    /// <summary>
    /// Why the estimate costs what it does, under a shortfall (Q.105).
    /// </summary>
    public string? RentedCreditWhy =>
        RentedCreditCoverage() is { CoversOne: false } coverage
            ? TrainingExecutionChoiceCopy.RentedCreditWhy(coverage.EstimatedCostUsd)
            : null;

    /// <summary>
    /// Whether the credit line is to be seen at all.
    /// </summary>
    public bool ShowsRentedCredit => RentedCreditLine is not null;

    /// <summary>
    /// Whether credit can be added to the account (Q.97).
    /// </summary>
    public bool CanAddRentedCredit => _credit is { CanAddCredit: true };

    /// <summary>Opens the account's billing to add credit (Q.97).</summary>
    public IRelayCommand AddRentedCreditCommand =>
        _addRentedCreditCommand ??= new RelayCommand(
            () => _credit?.OpenBilling(),
            () => _credit is { CanAddCredit: true });

    /// <summary>
    /// The card chosen to rent (Q.94); <c>null</c> while no choice of card is offered.
    /// Setting it accepts only one of the cards on offer.
    /// </summary>
    public RentedCardOption? SelectedRentedCard
    {
        // While no choice is offered, the getter hides the selection but keeps the backing field,
        // so the same card reads back once the choice is offered again.
        get => OffersRentedCardChoice ? _selectedRentedCard : null;
        set
        {
            // Null, the card already chosen, and any card not among those read are all ignored. So
            // a null from the view never clears the choice.
            if (value is null
                || ReferenceEquals(value, _selectedRentedCard)
                || !_rentedCards.Contains(value))
            {
                return;
            }

            _selectedRentedCard = value;
            // The submit's record is updated before anything is announced, so a start prompted by
            // these notifications sees the new card.
            RecordRentedCardForTheSubmit();
            OnPropertyChanged(nameof(SelectedRentedCard));
            AnnounceRentedCredit();
            // Only a held pick has prompt, shortfall and refusal lines that depend on the
            // selection. Choosing a card ends the prompt, since it requires no card to be
            // selected, and may change whether starting is allowed.
            if (_rentedCardHeldForAPick is not null)
            {
                OnPropertyChanged(nameof(RentedCardPickPrompt));
                OnPropertyChanged(nameof(RentedCardShortfall));
                OnPropertyChanged(nameof(RentedCardRefusal));
                OnPropertyChanged(nameof(NeedsRentedCardInStock));
                OnPropertyChanged(nameof(RentedCardStartRefusal));
                RaiseCanStart();
            }
            // The estimate is raised on every accepted change, held pick or not.
            RaiseEstimate();
        }
    }

    /// <summary>
    /// Whether the look for the cards in stock is still being made, while a choice of card
    /// is offered at all.
    /// </summary>
    public bool IsReadingRentedCards => OffersRentedCardChoice && _isReadingRentedCards;
}
