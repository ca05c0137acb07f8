/*
 * Builds the rented-card listing and the photograph choices for a new likeness run. A card reading
 * starts in ReadRentedCards, which first resolves the run's place and then reads the stock off the
 * UI thread. The answer is posted back through the dispatcher to ApplyRentedCards, which drops it
 * if its generation is stale. RebuildRentedCards then filters, sorts and re-picks the list and
 * writes the pick into the run's rented GPU choice, and AnnounceRentedCardsChanged re-raises every
 * dependent binding, the credit sum and the start check. Photograph rulings reach the draft inside
 * DeferChanges blocks, and the run-in-flight lines follow passage records and likeness changes
 * once AttachPassageRecords has joined them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Ceremony.Passage;
using DradeDor.Controls;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.NewLikeness.WindowRecording;
using DradeDor.Sections.Work;
using DradeDor.Wizard;
using Calletec.Core.Cloud;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Provision;

namespace DradeDor.Sections.NewLikeness;

/// <summary>The New Likeness screen's view model.</summary>
public sealed partial class NewLikenessViewModel
    : ObservableObject, ICalletecCloudTrainWatch, INotifyPropertyChanged, IDisposable, INamesItsTab, IScreenWithSteps, IWindowRecordingHost
{
    /// <summary>
    /// Why Calletec cannot offer a card RunPod has in the run's place: the card
    /// reading's failure, or the refusal when the list came back empty.
    /// </summary>
    public string? RentedCardShortfall =>
        !OffersRentedCardChoice || _isReadingRentedCards
            ? null
            : _rentedCardsFailure is { } unread ? TrainingExecutionChoiceCopy.RentedCardsUnreadLine(unread)
            : _rentedCards.Count == 0 ? RentedCardRefusal
            : null;

    /// <summary>
    /// Why this screen's run cannot go ahead on a rented card - the place's own
    /// refusal, then the learner's own words (<see cref="RentedCardPickPrompt"/>),
    /// then an empty card list, whichever is the reason now.
    /// </summary>
    /// <remarks>
    /// <para>It says so only once the reading has settled: while the reading is
    /// still arriving, and once the reading has failed, this one keeps quiet.</para>
    /// </remarks>
    public string? RentedCardRefusal =>
        !OffersRentedCardChoice || _isReadingRentedCards || _rentedCardsFailure != null ? null :
        _rentedCardsPinRefusal
        ?? RentedCardPickPrompt
        ?? (_rentedCardsReading is not null && _rentedCards.Count == 0
            ? /*Loc*/ ("RunPod has no card in stock right now that fits this run in any place a rented run may go.")
            : null);

    /// <summary>Whether a refusal about the rented card stands.</summary>
    public bool NeedsRentedCardInStock => RentedCardRefusal is not null;

    /// <summary>Why the start is held over the card.</summary>
    public string? RentedCardStartRefusal =>
        !IsReadingRentedCards
            ? RentedCardRefusal
            : /*Loc*/ ("Reading which cards RunPod has in stock right now.");

    /// <summary>Reads the cards RunPod has in the run's place, and fits the pick to them.</summary>
    /// <remarks>
    /// <para>What this reads is the run's place first, and the cards RunPod has
    /// there only once that place can hold a store. Each reading gets a new
    /// generation, so an older reading that lands late is discarded.</para>
    /// </remarks>
    private void ReadRentedCards()
    {
        // No catalogue, and a draft that will not rent, mean no list at all.
        if (_gpuCatalogue is null || !OffersRentedCardChoice)
        {
            // Returning here leaves any earlier listing, failure and generation as they were, and
            // nothing is announced.
            return;
        }

        // The generation is bumped before anything else, so a reading still in flight carries an
        // older number and is dropped. For example, a slow reading 3 that lands after reading 4
        // began finds the field at 4 and returns.
        var generation = ++_rentedCardsGeneration;

        // Everything is cleared before the announce so the screen shows the reading state, not the
        // previous list. While _isReadingRentedCards is true, RentedCardShortfall and
        // RentedCardRefusal both return null and RentedCardStartRefusal gives the reading line.
        _rentedCardsReading = null;
        _rentedCardsPin = [];
        _rentedCardsFailure = null;
        _rentedCardsPinRefusal = null;
        _rentedCards = NoRentedCards;
        _selectedRentedCard = null;
        _rentedCardHeldForAPick = null;
        _isReadingRentedCards = true;
        AnnounceRentedCardsChanged();

        // The task is discarded on purpose. The read runs on its own and reports back only by
        // posting ApplyRentedCards with the generation captured here.
        _ = ReadRentedCardsAsync(_gpuCatalogue, _dataCentres, _places, _s3Hosts, generation);
        if (_credit is not null)
        {
            // The credit is re-read with each card reading so a sum can be made once a card is
            // selected. Its result reaches this screen only through the credit's Changed event.
            _ = ReadTheCreditQuietlyAsync(_credit);
        }
    }

    /// <summary>Joins the given account credit reading, leaving the one held before.</summary>
    internal void AttachCredit(RunPodCredit? credit)
    {
        // The previous credit is unhooked so its later changes cannot restate this screen after it
        // has been replaced.
        if (_credit is not null)
        {
            _credit.Changed -= OnCreditChanged;
        }

        _credit = credit;
        if (credit is not null)
        {
            credit.Changed += OnCreditChanged;
        }

        // This runs even when null is passed, so the credit line and its flags drop to no sum at
        // once.
        AnnounceRentedCredit();
    }

    /// <summary>The shared credit reading changed - this screen's sum restates.</summary>
    private void OnCreditChanged(object? sender, EventArgs e)
        => _dispatcher.Post(() =>
        {
            // The restate is posted to the dispatcher whatever thread raised Changed. The disposed
            // check covers a post that runs after Dispose.
            if (!_disposed)
            {
                AnnounceRentedCredit();
            }
        });

    /// <summary>Reads the account credit, so the sum can exist at all.</summary>
    /// <remarks>
    /// <para>Fire and forget, and never failing out: a failed reading simply leaves
    /// <see cref="RunPodCredit.Last"/> as it was, and this screen says nothing it
    /// could not be sure of.</para>
    /// </remarks>
    private static async Task ReadTheCreditQuietlyAsync(RunPodCredit credit)
    {
        try
        {
            // ConfigureAwait(false) keeps the continuation off the UI thread, and nothing after
            // the await touches screen state.
            await credit.ReadAsync().ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // A failed reading is not reported; the screen stays free to re-read.
        }
    }

    /// <summary>What the chosen card's run uses of the credit, or <see langword="null"/> when no sum can be made.</summary>
    /// <remarks>
    /// <para>A sum the screen cannot make is no sum - with no selected card, no
    /// estimated time or no hour price there is nothing to multiply, and an
    /// unread balance or an unpriced coverage says nothing either.</para>
    /// </remarks>
    private RunPodCreditCoverage? RentedCreditCoverage()
    {
        // Only a draft that offers a rented card can have a sum; every other case falls through to
        // null.
        if (OffersRentedCardChoice)
        {
            var reading = _credit?.Last;
            // Both patterns must match. An unread balance, a null balance, no selected card, or an
            // option with no estimated minutes or no hour price gives no sum.
            if (reading is { IsRead: true, BalanceUsd: { } balance }
                && SelectedRentedCard is { EstimatedMinutes: { } minutes, PricePerHour: { } pricePerHour })
            {
                // The minutes become a TimeSpan, so 90 minutes is passed as 1 hour 30. The price
                // and the fixed 0.5 are passed through unchanged.
                var coverage = RunPodBalanceGuard.Coverage(balance, TimeSpan.FromMinutes(minutes), pricePerHour, 0.5);
                // An unpriced coverage is turned into null so callers treat it the same as having
                // no inputs.
                return coverage.IsPriced ? coverage : null;
            }
        }

        return null;
    }

    /// <summary>Tells the screen's sum that the reading it adds to has changed.</summary>
    private void AnnounceRentedCredit()
    {
        // All five are raised together so every credit binding restates from the same reading and
        // card.
        OnPropertyChanged(nameof(RentedCreditLine));
        OnPropertyChanged(nameof(RentedCreditIsShort));
        OnPropertyChanged(nameof(RentedCreditWhy));
        OnPropertyChanged(nameof(ShowsRentedCredit));
        OnPropertyChanged(nameof(CanAddRentedCredit));
    }

    /// <summary>The whole pre-make read: the place first, then the cards in it.</summary>
    /// <remarks>
    /// <para>The cards are not asked for until the place is known to hold a
    /// store, and a thrown RunPod refusal is turned into the same "could not be
    /// read" answer any other failed place read becomes.</para>
    /// </remarks>
    private async Task ReadRentedCardsAsync(
        IGpuCatalogueFeed catalogue,
        IDataCenterCatalogueFeed dataCentres,
        IRunPlaceChoiceStore places,
        IS3ApiPresence s3Hosts,
        int generation)
    {
        RunPlaceResult? placed = null;
        // This stays null when the place is not placed or cannot hold a store. ApplyRentedCards
        // never reads cards on those paths.
        GpuCatalogueResult? cards = null;
        try
        {
            placed = await RunPlaceRule.ResolveForAStoreAsync(dataCentres, places, s3Hosts).ConfigureAwait(false);
            // Cards are asked for only after the place is placed and its rule can hold a store, so
            // a refused place never costs a catalogue call.
            if (placed is { IsPlaced: true, Rule: { CanHoldAStore: true } })
            {
                cards = await catalogue.ReadAsync().ConfigureAwait(false);
            }
        }
        catch (RunPodException failure)
        {
            // Only RunPodException is caught, and it may come from either await. A card read that
            // throws one is therefore reported as a place that could not be read, with cards left
            // null.
            placed = RunPlaceResult.CatalogueUnavailable(DataCenterCatalogueResult.FromFailure(failure));
        }

        // The result is posted back to the dispatcher together with the generation from the start
        // of the read. ApplyRentedCards uses that generation to tell a stale answer.
        _dispatcher.Post(() => ApplyRentedCards(generation, placed!, cards));
    }

    /// <summary>
    /// Applies one reading of the run's place, then of the cards RunPod has
    /// there - under the still-current generation, since the screen may have
    /// moved on while the request was away.
    /// </summary>
    /// <remarks>
    /// <para>A place that cannot be read, one that cannot hold a store, and a
    /// failed card reading are three different refusals; the place's own wording
    /// is kept for the first two.</para>
    /// </remarks>
    private void ApplyRentedCards(int generation, RunPlaceResult placed, GpuCatalogueResult? cards)
    {
        // A stale generation or a disposed screen drops the answer untouched. This way, a read
        // from before ForgetRentedCards or before a newer ReadRentedCards never overwrites the
        // current state.
        if (generation != _rentedCardsGeneration || _disposed)
        {
            return;
        }

        // Every branch below starts from the same empty listing, so only one refusal, failure or
        // list is ever shown.
        _isReadingRentedCards = false;
        _rentedCardsReading = null;
        _rentedCardsPin = [];
        _rentedCardsFailure = null;
        _rentedCardsPinRefusal = null;
        _rentedCards = NoRentedCards;
        _selectedRentedCard = null;
        _rentedCardHeldForAPick = null;
        // The placement record is cleared for every answer and written again only on a successful
        // card reading. It therefore never keeps stock from an earlier place.
        _placement?.Clear();

        // When there is no place, or a place without a rule, the place's own refusal becomes the
        // pin refusal, which RentedCardRefusal shows first.
        if (!placed.IsPlaced || placed.Rule is null)
        {
            // No place, so no card reading was asked for.
            _rentedCardsPinRefusal = placed.Refusal;
            AnnounceRentedCardsChanged();
            return;
        }

        // AnyStorePlaceUnread chooses the wording. Either the places could not be read, or the
        // line names the chosen place that has no store.
        if (!placed.Rule.CanHoldAStore)
        {
            // Said in the place's own refusal.
            _rentedCardsPinRefusal = placed.Rule.AnyStorePlaceUnread
                ? /*Loc*/ ("The places RunPod has could not be read right now, so no rented run can be placed. A later attempt may succeed.")
                : TrainingExecutionChoiceCopy.NoStoreDataCentreLine(placed.Rule.Choice);
            AnnounceRentedCardsChanged();
            return;
        }

        // Only an Available status with a reading fills the list. The pin is the rule's data
        // centre ids, which limit the in-stock cards below.
        if (cards is { Status: GpuCatalogueStatus.Ready, Reading: { } reading })
        {
            _rentedCardsReading = reading;
            _rentedCardsPin = placed.Rule.DataCenterIds;
            _placement?.Record(reading, _rentedCardsPin);
            RebuildRentedCards();
        }
        else
        {
            // Any other card answer becomes the failure text. A null result, meaning the cards
            // were never read, uses the fallback wording.
            _rentedCardsFailure = cards?.Message ?? /*Loc*/ ("Account not connected.");
        }

        AnnounceRentedCardsChanged();
    }

    /// <summary>Recomputes the choice list - and keeps the pick the learner made against RunPod's answer, which may land after the pick.</summary>
    /// <remarks>
    /// <para>Only cards RunPod has in stock in the run's place are listed, and
    /// only those the run may rent at this draft's resolution, cheapest for this
    /// run first. The pick is matched by card id; when it is gone, a chosen card
    /// smaller than the cheapest offered is held by name, and otherwise the
    /// cheapest card is picked.</para>
    /// </remarks>
    private void RebuildRentedCards()
    {
        // The reading is taken into a local. After a failure or refusal there is no reading, so
        // the listing and pick stay as they are.
        var reading = _rentedCardsReading;
        if (reading is null)
        {
            return;
        }

        // The draft's resolution feeds the policy check, so a resolution change can drop or add
        // cards on the next rebuild.
        var resolution = _draft.TrainingSettings.Resolution;

        // The model's own fetch estimate, shared by every row.
        var fetch = ModelFetchEstimate.ForTraining(ModelRegistry.For(_draft.BaseModel));

        var list = new List<RentedCardOption>();

        // A card the cloud run must not rent never fits, whatever RunPod says is
        // in stock.
        foreach (var card in CatalogueGpuOffers.InStockNow(_draft.BaseModel, reading, _rentedCardsPin))
        {
            // A card in stock is listed only when the policy says it can be rented for this base
            // model at this resolution.
            var verdict = GpuOfferPolicy.Judge(_draft.BaseModel, card.Card, resolution);
            if (verdict.CanRent)
            {
                list.Add(new RentedCardOption(card.Card, card.Pool, card.Stock, _plan.TotalSteps, fetch));
            }
        }

        // The list is sorted before the pick because the fallback takes list[0] as the cheapest
        // card.
        list.Sort(CompareByCostOfThisRun);

        _rentedCards = list;

        // A pick survives the refresh: the one selected here, or else the one
        // recorded in the draft's rented GPU choice.
        var wanted = _selectedRentedCard?.Id ?? _rentedGpu?.Choice?.Card;
        _rentedCardHeldForAPick = null;
        // Find returns null when wanted is null or no longer listed, which leads to the fallback
        // below.
        _selectedRentedCard = list.Find(row => string.Equals(row.Id, wanted, StringComparison.OrdinalIgnoreCase));

        // Take a case where the cheapest listed card has 24 GB and the draft's chosen card, still
        // in the reading, has 80 GB. If IsLesserThan(24, 80) holds, the chosen name is held and
        // nothing is selected; otherwise list[0] is selected.
        if (_selectedRentedCard is null && list.Count > 0)
        {
            _rentedCardHeldForAPick = ChosenCardTheCheapestIsLesserThan(reading, list[0]);
            _selectedRentedCard = _rentedCardHeldForAPick is null ? list[0] : null;
        }

        // Writing the pick here means the submit sees the card the screen shows. When a name is
        // held instead, nothing is selected and the draft's choice is left as it was.
        RecordRentedCardForTheSubmit();
    }

    /// <summary>
    /// The chosen card's name, when the draft's chosen card is still in the
    /// reading and <paramref name="cheapest"/> is lesser than it; otherwise null.
    /// </summary>
    private string? ChosenCardTheCheapestIsLesserThan(GpuCatalogueReading reading, RentedCardOption cheapest)
    {
        // This works from the draft's stored choice, not from the on-screen pick.
        var picked = _rentedGpu?.Choice;
        if (picked is not null
            && CatalogueGpuOffers.TickedMember(reading, picked) is { } member
            && GpuOfferPolicy.IsLesserThan(cheapest.MemoryGb, member.MemoryGb))
        {
            // Returning a name stops RebuildRentedCards from selecting the cheapest card in place
            // of the chosen one.
            return member.Name;
        }

        return null;
    }

    /// <summary>
    /// Known fit first, then cheapest for this run, then the hour price, then the card id.
    /// </summary>
    private static int CompareByCostOfThisRun(RentedCardOption left, RentedCardOption right)
    {
        var (leftUnknownFit, leftCostOfThisRun, leftHourlyPrice, leftId) = left.SortKey;
        var (rightUnknownFit, rightCostOfThisRun, rightHourlyPrice, rightId) = right.SortKey;
        var byFit = leftUnknownFit.CompareTo(rightUnknownFit);
        if (byFit != 0)
        {
            return byFit;
        }

        var byCost = leftCostOfThisRun.CompareTo(rightCostOfThisRun);
        if (byCost != 0)
        {
            return byCost;
        }

        var byPrice = leftHourlyPrice.CompareTo(rightHourlyPrice);
        // The ordinal id comparison breaks the last tie, so rows with equal fit, cost and hour
        // price sort the same way on every rebuild.
        return byPrice == 0 ? string.CompareOrdinal(leftId, rightId) : byPrice;
    }

    /// <summary>
    /// Redoes the card choice: starts a reading when none has been made, and
    /// otherwise rebuilds the list from the reading there is.
    /// </summary>
    private void SyncRentedCards()
    {
        if (!OffersRentedCardChoice)
        {
            return;
        }

        // Only a wholly empty state starts a reading. A reading in flight, a failure or a refusal
        // already stands as the answer, so none of them sends another request.
        if (_rentedCardsReading is null && !_isReadingRentedCards && _rentedCardsFailure is null && _rentedCardsPinRefusal is null)
        {
            ReadRentedCards();
            return;
        }

        // When a reading is in hand, the list is rebuilt from it with no new request. After a
        // failure or refusal the rebuild returns at once and only the announce runs.
        RebuildRentedCards();
        AnnounceRentedCardsChanged();
    }

    /// <summary>
    /// Drops every card answer - the reading, its failure and its refusal, any
    /// in-flight read, and the pick - so the listing can be asked again.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Bumping the generation makes <see cref="ApplyRentedCards"/> discard any
    /// in-flight read outright rather than racing it.
    /// </para>
    /// </remarks>
    private void ForgetRentedCards()
    {
        // Only the generation moves forward; no reading starts here. The next SyncRentedCards
        // finds the empty state and asks again.
        _rentedCardsGeneration++;
        _rentedCardsReading = null;
        _rentedCardsPin = [];
        _rentedCardsFailure = null;
        _rentedCardsPinRefusal = null;
        _rentedCards = NoRentedCards;
        _selectedRentedCard = null;
        _rentedCardHeldForAPick = null;
        // The reading flag is cleared even though the old request may still be running. Its answer
        // is dropped on arrival because the generation has moved on.
        _isReadingRentedCards = false;
        AnnounceRentedCardsChanged();
    }

    /// <summary>
    /// Writes the selected card and its pool into the run's rented GPU choice.
    /// </summary>
    /// <remarks>
    /// Returns whether the choice now holds the selected card; with nothing to
    /// record it returns <see langword="true"/>.
    /// </remarks>
    private bool RecordRentedCardForTheSubmit()
    {
        // With no run choice or no selection, the method reports true because there is nothing
        // that could disagree.
        if (_rentedGpu is not null && _selectedRentedCard is { } selected)
        {
            var chosen = new RentedGpuChoice(selected.Pool, selected.Id);

            // The choice is assigned only when it differs by the type's own equality, so an equal
            // pick does not write it again.
            if (_rentedGpu.Choice != chosen)
            {
                _rentedGpu.Choice = chosen;
            }

            // The result is checked after the write rather than assumed, so it reflects what
            // Choice holds now.
            return _rentedGpu.Choice == chosen;
        }

        return true;
    }

    /// <summary>Tells the screen's rented-card bindings that the listing - or the run's place with it - changed.</summary>
    private void AnnounceRentedCardsChanged()
    {
        OnPropertyChanged(nameof(OffersRentedCardChoice));

        // The selection is announced empty first, so the list can change under it,
        // then restored.
        var selected = _selectedRentedCard;
        // The field is nulled so the first SelectedRentedCard change reports null. A bound list
        // can then replace its items without the old selection being pushed into it, and the field
        // is restored before the second announce.
        _selectedRentedCard = null;
        OnPropertyChanged(nameof(SelectedRentedCard));
        OnPropertyChanged(nameof(RentedCards));
        OnPropertyChanged(nameof(HasRentedCards));
        OnPropertyChanged(nameof(ShowsRentedCardPicker));
        OnPropertyChanged(nameof(RentedCardQuietLine));
        OnPropertyChanged(nameof(RentedModelFetchLine));
        _selectedRentedCard = selected;
        OnPropertyChanged(nameof(RentedCardPickPrompt));
        OnPropertyChanged(nameof(SelectedRentedCard));
        // RentedCardQuietLine is raised a second time after the restore, so its final value
        // reflects the real pick.
        OnPropertyChanged(nameof(RentedCardQuietLine));
        RaiseEstimate();

        // The card reading and its failure settle here.
        OnPropertyChanged(nameof(IsReadingRentedCards));
        OnPropertyChanged(nameof(RentedCardShortfall));
        OnPropertyChanged(nameof(RentedCardRefusal));
        OnPropertyChanged(nameof(NeedsRentedCardInStock));
        OnPropertyChanged(nameof(RentedCardStartRefusal));

        // The credit sum depends on the selected card.
        AnnounceRentedCredit();
        // The start check runs last, after every refusal it may read has been announced.
        RaiseCanStart();
    }

    /// <summary>The result filter the grid shows; the first pill when none is chosen.</summary>
    public NewLikenessResultPill SelectedResultPill
    {
        // When nothing is chosen, the first pill is returned, so this property is never null.
        get => _selectedResultPill ?? ResultPills[0];
        set
        {
            var pill = value ?? ResultPills[0];
            // Re-setting the pill already shown does nothing, and so does any set made while rows
            // are being reconciled. This stops the grid's selection echo during a rebuild from
            // starting another Sync.
            if (ReferenceEquals(SelectedResultPill, pill) || _reconcilingRows)
            {
                return;
            }

            _selectedResultPill = pill;
            OnPropertyChanged(nameof(SelectedResultPill));
            Sync();
        }
    }

    /// <summary>Counts the tiles for each result pill and keeps those the selected pill shows.</summary>
    /// <remarks>
    /// A selected pill that counts nothing falls back to the first, which shows every tile.
    /// </remarks>
    private List<NewLikenessTileViewModel> ShowTheResult(List<NewLikenessTileViewModel> faceted)
    {
        // Each tile counts in exactly one bucket: will-train is checked first, then cannot-train,
        // and everything else is undecided.
        var willTrain = 0;
        var undecided = 0;
        var cannotTrain = 0;
        foreach (var tile in faceted)
        {
            if (tile.WillTrain)
            {
                willTrain++;
            }
            else if (tile.CannotTrain)
            {
                cannotTrain++;
            }
            else
            {
                undecided++;
            }
        }

        // Pill slots are fixed by position: 0 is all, 1 will train, 2 undecided and 3 cannot
        // train.
        ResultPills[0].Count = faceted.Count;
        ResultPills[1].Count = willTrain;
        ResultPills[2].Count = undecided;
        ResultPills[3].Count = cannotTrain;

        var pill = SelectedResultPill;
        // Suppose the cannot-train pill is selected and its last photograph becomes trainable, so
        // its count is 0. The choice is cleared back to the first pill and every tile is returned.
        if (pill.Result != default && pill.Count == 0)
        {
            _selectedResultPill = null;
            OnPropertyChanged(nameof(SelectedResultPill));
            return faceted;
        }

        // A pill whose result is the default shows every tile unfiltered; any other pill filters
        // by its Shows predicate.
        return pill.Result != default
            ? faceted.Where(pill.Shows).ToList()
            : faceted;
    }

    /// <summary>The refusal shown when a photograph cannot be trained on.</summary>
    internal static string ComposeChoiceRefusal(string fileName)
        => string.Create(CultureInfo.InvariantCulture, $"Calletec cannot train on {fileName}. {NothingUsableRemedy}");

    /// <summary>
    /// A null tile is ignored. Otherwise the tile restates its choice after RuleOn, even when the
    /// ruling was refused.
    /// </summary>
    [RelayCommand]
    private void Choose(NewLikenessTileViewModel? tile)
    {
        if (tile is null)
        {
            return;
        }

        RuleOn(tile);
        tile.RestateChoice();
    }

    /// <summary>Includes every shown photograph that can be trained on and is not yet included.</summary>
    [RelayCommand]
    private void SelectAllVisiblePhotographs()
    {
        // Nothing is chosen while photographs are still arriving.
        if (!CanRuleFromWalk)
        {
            return;
        }

        ChoiceRefusal = null;
        using (_draft.DeferChanges())
        {
            foreach (var tile in Tiles)
            {
                var image = tile.Image;
                // Missing, already-training and refused photographs are skipped, so a second run
                // changes nothing.
                if (!image.IsMissing && !image.WillTrain && WhyNotTrainOn(image) is null)
                {
                    image.Choice = OwnerChoice.Kept;
                    image.Include = true;
                    tile.RestateChoice();
                }
            }
        }
    }

    /// <summary>Toggles a photograph between training and dropped, refusing one that cannot be trained on.</summary>
    private void RuleOn(NewLikenessTileViewModel tile)
    {
        if (!CanRuleFromWalk)
        {
            return;
        }

        var image = tile.Image;
        if (image.IsMissing)
        {
            return;
        }

        // The previous refusal is cleared first so an old message does not outlive this click.
        ChoiceRefusal = null;
        if (image.WillTrain)
        {
            // A training photograph is always dropped, without the can-train check.
            Rule(image, OwnerChoice.Dropped, false);
            return;
        }

        var refusal = WhyNotTrainOn(image);
        if (refusal is not null)
        {
            // A refused photograph is left unruled. The refusal stays for the screen, and
            // RuleOnForWalk returns it.
            ChoiceRefusal = refusal;
            return;
        }

        Rule(image, OwnerChoice.Kept, true);
    }

    [RelayCommand]
    private void Favourite(NewLikenessTileViewModel? tile)
    {
        if (tile is null)
        {
            return;
        }

        var image = tile.Image;
        // A photograph that cannot train may still lose its favourite mark, but never gain one.
        if (image.IsMissing || (!image.CanTrain && !image.IsFavourite))
        {
            return;
        }

        using (_draft.DeferChanges())
        {
            image.IsFavourite = !image.IsFavourite;
        }

        // The tile copies the image's value after the change rather than toggling its own, so the
        // two cannot drift apart.
        tile.IsFavourite = image.IsFavourite;
    }

    [RelayCommand]
    private void MarkForRemoval(NewLikenessTileViewModel? tile)
    {
        if (tile is null)
        {
            return;
        }

        ToggleRemovalMark(tile.Image);
    }

    /// <summary>Whether choices may be made - not while photographs are arriving.</summary>
    internal bool CanRuleFromWalk => !IsImporting;

    /// <summary>Why a photograph cannot be trained on, or <see langword="null"/> when it can.</summary>
    internal static string? WhyNotTrainOn(DraftImage photograph)
    {
        ArgumentNullException.ThrowIfNull(photograph);
        // Only the file's leaf name goes into the refusal, not its full path.
        return !photograph.CanTrain
            ? ComposeChoiceRefusal(PathLeaf.Of(photograph.Path))
            : null;
    }

    private void Rule(DraftImage photograph, OwnerChoice choice, bool include)
    {
        // Choice and Include are written inside one deferred block so they change as a pair.
        using (_draft.DeferChanges())
        {
            photograph.Choice = choice;
            photograph.Include = include;
        }
    }

    /// <summary>Reads a photograph against the set being trained: its selection detail, the set's size, how many face the same way, and its lookalikes.</summary>
    internal PhotographSetReading ReadSet(DraftImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Only photographs set to train are counted. The facing match is exact, so the photograph
        // itself counts toward sameFacing whenever it trains.
        var training = 0;
        var sameFacing = 0;
        foreach (var photograph in _draft.Images)
        {
            if (photograph.WillTrain)
            {
                training++;
                if (string.Equals(photograph.EffectiveFacing, image.EffectiveFacing, StringComparison.Ordinal))
                {
                    sameFacing++;
                }
            }
        }

        // A photograph with no recorded reason or lookalike count gets the dictionary default for
        // each.
        return new PhotographSetReading(
            _reasons.GetValueOrDefault(image.Path),
            training,
            sameFacing,
            _lookalikes.GetValueOrDefault(image.Path));
    }

    /// <summary>Makes the choice from the walk and returns the refusal, if any.</summary>
    internal string? RuleOnForWalk(NewLikenessTileViewModel tile)
    {
        ArgumentNullException.ThrowIfNull(tile);
        // The walk goes through the same command body as a click, so it meets the same refusals.
        Choose(tile);
        return ChoiceRefusal;
    }

    /// <summary>Applies the walk's favourite and training rulings as one change.</summary>
    internal void ApplyWalkRulings(IReadOnlyList<WalkRuling> rulings)
    {
        ArgumentNullException.ThrowIfNull(rulings);
        using (_draft.DeferChanges())
        {
            foreach (var ruling in rulings)
            {
                var photograph = ruling.Photograph;
                // A null favourite or train part leaves that side of the photograph unchanged.
                if (ruling.Favourite is { } favourite)
                {
                    photograph.IsFavourite = favourite;
                }

                if (ruling.Train is { } train)
                {
                    // Training maps to kept and included; not training maps to dropped and
                    // excluded.
                    Rule(photograph, train ? OwnerChoice.Kept : OwnerChoice.Dropped, train);
                }
            }
        }
    }

    /// <summary>Whether the walk may record corrections - not while photographs are arriving.</summary>
    internal bool CanCorrectFromWalk => !IsImporting;

    /// <summary>Records the learner's correction of a photograph's framing and facing.</summary>
    /// <remarks>
    /// A correction that matches what the analysis read clears the override.
    /// </remarks>
    internal string CorrectForWalk(NewLikenessTileViewModel tile, PhotographTrait shot, PhotographTrait facing)
    {
        ArgumentNullException.ThrowIfNull(tile);
        ArgumentNullException.ThrowIfNull(shot);
        if (!CanCorrectFromWalk)
        {
            // Nothing is written while importing; this message is returned instead.
            return "Photographs are still arriving, so this was not recorded.";
        }

        var image = tile.Image;
        if (PhotographVerdictText.FramingOf(shot) is { } framing)
        {
            // A correction equal to the evaluation's framing class clears the override, so only
            // disagreements are stored.
            image.FramingOverride = framing != image.Evaluation.FramingClass ? framing : null;
        }

        if (PhotographVerdictText.DirectionOf(facing) is { } direction)
        {
            // The facing is compared ordinally with the analysis's face direction, and a match
            // clears the override.
            image.FacingOverride = string.Equals(direction, image.Analysis.FaceDirection, StringComparison.Ordinal)
                ? null
                : direction;
        }

        return "Recorded. Calletec chooses the set from this reading.";
    }

    /// <summary>Keeps the selection's reasons and counts, per photograph, how many others it dominates.</summary>
    private void Remember(AutoSelectOutcome outcome)
    {
        // A missing reasons map becomes an empty one that uses the same path comparer.
        _reasons = outcome.Reasons ?? new Dictionary<string, SelectionDetail>(PathComparer);
        var lookalikes = new Dictionary<string, int>(PathComparer);
        foreach (var detail in _reasons.Values)
        {
            if (detail.DominatedBy is { } dominant)
            {
                // If photographs B and C are both dominated by A, lookalikes[A] ends at 2. A
                // photograph that dominates nothing has no entry and reads as 0 in ReadSet.
                lookalikes[dominant] = lookalikes.GetValueOrDefault(dominant) + 1;
            }
        }

        _lookalikes = lookalikes;
    }

    private bool CanShowFullSize(NewLikenessTileViewModel? tile) => _viewer is not null && tile is not null;

    /// <summary>Opens the viewer on the tile, walking through every tile that can be opened.</summary>
    [RelayCommand(CanExecute = nameof(CanShowFullSize))]
    private void ShowFullSize(NewLikenessTileViewModel? tile)
    {
        if (!CanShowFullSize(tile))
        {
            return;
        }

        // A tile whose file has vanished is marked missing and the viewer does not open.
        if (HasGoneSinceItWasLastSeen(tile!))
        {
            return;
        }

        // The index is taken within the openable tiles, not within Tiles. A tile that cannot open
        // gives -1, and nothing opens.
        var openable = Tiles.Where(candidate => candidate.CanOpen).ToList();
        var index = openable.IndexOf(tile!);
        if (index < 0)
        {
            return;
        }

        _viewer!.Show(new NewLikenessWalk(this, openable), index);
    }

    /// <summary>Marks a tile's photograph missing when its source file has gone, and restates the grid.</summary>
    internal bool HasGoneSinceItWasLastSeen(NewLikenessTileViewModel tile)
    {
        var image = tile.Image;
        // An already-missing photograph, one outside the presence scope, or one whose file is
        // still found returns false with no change.
        if (image.IsMissing
            || !_sourcePresenceScope(image.Path)
            || DraftAutosaver.SourceFileExists(image.Path, null))
        {
            return false;
        }

        image.IsMissing = true;
        tile.RestatePresence();
        // The command is re-evaluated because the tile's presence has just changed.
        ShowFullSizeCommand.NotifyCanExecuteChanged();
        // The presence generation is bumped and a sync is posted so the grid recounts with this
        // photograph missing.
        _sourcePresenceGeneration++;
        PostSync();
        return true;
    }

    /// <summary>The refusal shown when a run on this computer holds the start.</summary>
    internal static string ComposeThisComputerRunRefusal(string? training, string? onScreen, bool calletecCloudNow)
    {
        // Without a name for the training likeness, the plain in-flight refusal is used.
        if (string.IsNullOrWhiteSpace(training))
        {
            return RunInFlightRefusal;
        }

        // Both names are trimmed, and a blank on-screen name becomes AnotherLikenessName.
        var onScreenName = string.IsNullOrWhiteSpace(onScreen) ? AnotherLikenessName : onScreen.Trim();
        // The format receives the training name first and the on-screen name second. The cloud
        // variant is chosen when a cloud run can be offered now.
        return string.Format(
            CultureInfo.CurrentCulture,
            calletecCloudNow ? ThisComputerRunRefusalWithCloudFormat : ThisComputerRunRefusalFormat,
            training.Trim(),
            onScreenName);
    }

    /// <summary>Attaches the passage records once, and follows what may move the run line.</summary>
    public void AttachPassageRecords(IPassageRecordStore? records)
    {
        // A second call, or a null store, does nothing, so the handlers are never added twice.
        if (_passageRecords is not null || records is null)
        {
            return;
        }

        _passageRecords = records;
        records.Changed += OnRunInFlightChanged;
        // The screen listens to its own property changes to catch name edits, which change the run
        // line's wording.
        PropertyChanged += OnRunLineNameMayHaveMoved;
        if (_identities is not null)
        {
            // Likeness changes are followed only when identities were supplied.
            _identities.LikenessesChanged += OnRunLineLikenessMayHaveMoved;
        }
    }

    private void OnRunLineNameMayHaveMoved(object? sender, PropertyChangedEventArgs e)
    {
        // The changed property is compared with NameFieldLabel. The disposed check stops restating
        // after teardown.
        if (e.PropertyName == NameFieldLabel && !_disposed)
        {
            OnPropertyChanged(nameof(RunInFlightLine));
            OnPropertyChanged(nameof(RunInFlightLineShort));
            AnnounceWhereBothSendsAStart();
        }
    }

    private void OnRunLineLikenessMayHaveMoved(object? sender, LikenessesChangedEventArgs e)
        => OnRunInFlightChanged(sender, e);

    private void DetachFromLikenessesAndRecords()
    {
        // Each unhook is guarded, so a screen that never attached its records can still call this.
        if (_passageRecords is not null)
        {
            _passageRecords.Changed -= OnRunInFlightChanged;
        }

        if (_identities is not null)
        {
            _identities.LikenessesChanged -= OnRunLineLikenessMayHaveMoved;
            _identities.LikenessesChanged -= OnLikenessesChanged;
        }
    }

    private void AnnounceWhereBothSendsAStart()
    {
        // The last announced value is kept, so the execution choice is restated only when it
        // flips.
        if (SendsBothToCalletecCloudNow != _saidBothToCalletecCloud)
        {
            _saidBothToCalletecCloud = SendsBothToCalletecCloudNow;
            AnnounceExecutionChoiceChanged();
        }
    }

    /// <summary>Whether this computer is training, or still letting a run go.</summary>
    private bool ThisComputerTrains => _runState?.Presence switch
    {
        RunPresence.Held => _passageRecords?.Current is not null
            || (_runState is IRunInFlight run
                ? run.Holds > CalletecCloudHolds
                : !HoldsTheRunForCalletecCloud),
        RunPresence.LeftGoing => true,
        _ => false,
    };

    /// <summary>The id of the likeness this computer trains, when it can be told.</summary>
    private string? ThisComputerTrainsLikeness =>
        CalletecCloudJobJournalExtensions.LikenessIdInFolder(_passageRecords?.Current?.ProjectPath, KnownLikenessIds());

    /// <summary>
    /// A local run holds the start outright, unless a cloud train is being asked for. In that case
    /// it holds the start only when it trains the likeness on screen.
    /// </summary>
    private bool ThisComputerRunHoldsStart =>
        ThisComputerTrains && (!AsksForCalletecCloudTrain || IsOnScreenLikeness(ThisComputerTrainsLikeness));

    /// <summary>
    /// This is true only when the local run's likeness is known and differs from the one on screen;
    /// an unknown likeness never counts.
    /// </summary>
    private bool AnotherLikenessTrainsOnThisComputer =>
        ThisComputerTrains && ThisComputerTrainsLikeness is { } training && !IsOnScreenLikeness(training);

    private string ThisComputerRunRefusal()
    {
        var trainingId = ThisComputerTrainsLikeness;
        var training = trainingId is null ? null : _identities?.NameOf(trainingId);
        var isOnScreen = trainingId is not null && IsOnScreenLikeness(trainingId);
        // The on-screen name is given only when it differs from the training likeness, so the
        // message never names one likeness twice.
        var onScreen = isOnScreen ? null : Name?.Trim();
        // The cloud wording needs every condition at once: a likeness other than the on-screen one
        // training here, a cloud GPU and a job starter present, a rented GPU offered, and the
        // cloud train ready.
        var calletecCloudNow = !isOnScreen
            && _calletecCloudGpu is not null
            && _calletecJobStarter is not null
            && OffersRentedGpu
            && IsCalletecCloudTrainReady;
        return ComposeThisComputerRunRefusal(training, onScreen, calletecCloudNow);
    }

    /// <summary>What holds the start: a cloud run being started, or a run on this computer.</summary>
    public string? RunInFlightLine =>
        _cloudTrainInFlight
            ? (_cloudTrainAsking
                ? null
                : _cloudTrainLiveLine ?? (_cloudTrainJobId is null ? CloudTrainStartingCopy : CloudTrainStartedCopy))
            : !ThisComputerRunHoldsStart
                ? null
                : _runState?.Presence switch
                {
                    RunPresence.Held => ThisComputerRunRefusal(),
                    RunPresence.LeftGoing => RunLeftGoingRefusal,
                    _ => null,
                };

    /// <summary>The short form of <see cref="RunInFlightLine"/> for a run on this computer.</summary>
    public string? RunInFlightLineShort =>
        !ThisComputerRunHoldsStart
            ? null
            : _runState?.Presence switch
            {
                RunPresence.Held => RunInFlightRefusalShort,
                RunPresence.LeftGoing => RunLeftGoingRefusalShort,
                _ => null,
            };
}
