/*
 * Holds the wording for choosing where a training runs: fixed notes, refusals and button labels as
 * constants, plus helpers that build rented-card rows and notes. A row is assembled from a head
 * (name, memory, hourly rate) and a tail (time, cost, stock), joined by RowSeparator, and
 * RentedCardOption calls these helpers to word its lines. Place-dependent notes name the chosen
 * RunPod regions through PlaceWords, and money is formatted with the invariant culture or by
 * RunPodCost. Several long notes repeat the same store sentences, so a wording change has to be
 * carried to each of them.
 */
using System.Globalization;
using DradeDor.Controls;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Model;
using Calletec.Infrastructure.RunPod.Billing;

namespace DradeDor.Sections.NewLikeness;

/// <summary>The words the choice of where a training runs is made in, and each way of saying why it could not.</summary>
public static class TrainingExecutionChoiceCopy
{
    /// <summary>The separator between a row's own facts, and between a list of places that will match.</summary>
    public const string RowSeparator = " · ";

    /// <summary>The tail of a rented card's row while how long the run will take is still unknown.</summary>
    public const string TimeNotYetKnown = "time not yet known";

    /// <summary>The head of a rented card's row while its hourly rate has not come back.</summary>
    public const string PriceNotKnown = "price not known";

    /// <summary>While the page is still working out what RunPod has to offer.</summary>
    public const string RentedCardsReadingLine = "Reading which cards RunPod has in stock right now.";

    /// <summary>Which label the rented card the reader is picking from wears.</summary>
    public const string RentedCardPickerName = "Choose a card";

    /// <summary>A present choice's line when RunPod has nothing in stock, and, worded the same way, what its refusal says.</summary>
    public const string NoCardInStockLine = "RunPod has no card in stock right now that fits this run in any place a rented run may go.";

    public const string NoCardInStockRefusal = "RunPod has no card in stock right now that fits this run in any place a rented run may go.";

    /// <summary>The clause drawn beside a rented card's own row when a model still has to be fetched.</summary>
    public const string ModelFetchLead = "Each time and cost above counts the card fetching the model first.";

    /// <summary>A card's time while it is not known.</summary>
    public const string NotYetKnownFigure = "Not yet known.";
    public const string Label = "Where it trains";
    public const string ThisMachineTitle = "This computer";
    public const string RentedGpuTitle = "A GPU you rent";

    public const string ScenesRenderHereWhenThisCardCan = "Scenes render on this computer whenever its graphics card can hold them.";

    public const string ScenesRenderRentedTooOnAMac = "Scenes render on the card you rent as well.";

    /// <summary>Beside either choice, when Calletec Cloud is off.</summary>
    public const string CloudOnlyNote = "Calletec Cloud is off.";
    public const string CloudOnlySettingNote = "Settings is set to Calletec Cloud.";
    /// <summary>
    /// Built at compile time from the two notes above, giving "Settings is set to Calletec Cloud.
    /// Calletec Cloud is off."
    /// </summary>
    public const string CloudOnlyBlocksLocalNote = CloudOnlySettingNote + " " + CloudOnlyNote;
    public const string CloudOnlySignedOutBlocksLocalNote = CloudOnlySettingNote + " Sign in to Calletec Cloud to train there.";

    /// <summary>When Calletec Cloud is on but cannot train.</summary>
    public const string CalletecCloudCantTrainLine = "Calletec Cloud can't train right now.";

    /// <summary>
    /// This and the two notes after it all start with CalletecCloudCantTrainLine and differ only in
    /// what the reader is told to do next.
    /// </summary>
    public const string CalletecCloudCantTrainHereNote = CalletecCloudCantTrainLine + " This training runs on this computer instead.";

    public const string CalletecCloudCantTrainChooseLocalNote = CalletecCloudCantTrainLine + " To train on this computer, choose This computer in Settings.";

    public const string CalletecCloudCantTrainWaitNote = CalletecCloudCantTrainLine + " Come back to train when it is available again.";

    /// <summary>The control that opens the part of Settings where Calletec Cloud is turned on or off.</summary>
    public const string TurnOnCalletecCloudLabel = "Turn on";

    /// <summary>The control that opens Settings, where Calletec Cloud is turned on or off.</summary>
    public const string TrainingAndDownloadsLabel = "Open Settings";

    public const string CalletecCloudChosenNote =
        "The training will run on Calletec Cloud. Your photographs leave this computer for that run.";

    /// <summary>
    /// The last two sentences are the same text as RenderStoreNote, and they are repeated again in
    /// RentedGpuChosenNoteIn and RentedGpuChosenNoteOnAMac.
    /// </summary>
    public const string RentedGpuChosenNote =
        "The training will run on a GPU you rent in your own RunPod account. Scenes render on this " +
        "computer whenever its graphics card can hold them. Your photographs go to a small store in " +
        "a place you allow, one that exists only for the length of the run and is deleted when your " +
        "likeness has arrived. A render's likeness goes to a store of the same kind for a session, " +
        "set on the Cloud GPU screen: one that stands only while you are rendering and is deleted " +
        "within an hour of your last frame, or when you close Calletec; nothing stays behind unless " +
        "you ask it to.";

    public const string RenderStoreNote =
        "A render's likeness goes to a store of the same kind for a session, set on the Cloud GPU " +
        "screen: one that stands only while you are rendering and is deleted within an hour of your " +
        "last frame, or when you close Calletec; nothing stays behind unless you ask it to.";

    /// <summary>The way the choice's note refers to the set of places a rented run was left free to go to.</summary>
    public const string AnyPlaceRunPodHas = "any place RunPod has";

    public const string RentedGpuNotSetUpLine = "Cloud GPU isn't set up yet.";
    public const string CloudNotSetUpRefusal = "Set up Cloud GPU before you start.";
    public const string CalletecCloudOffRefusal = "Turn on Calletec Cloud before you start.";
    public const string ModelsNotHereLine = "The models for training on this computer are not here yet.";
    public const string InstallModelsLabel = "Install the models";
    public const string ModelsNotHereRefusal =
        "Install the models from Settings, or set up Cloud GPU, before you start.";

    public const string ToolsNotHereLine = "The training tools are not on this computer yet.";
    public const string InstallToolsLabel = "Install the tools";

    public const string ToolsNotHereRefusal =
        "Install the training tools before you start.";

    public const string CalletecCloudOffLine = "Calletec Cloud is off.";

    public const string CalletecCloudSignedOutLine =
        "Sign in to Calletec Cloud to train there.";

    public const string SignInLabel = "Sign in";

    public const string RentedGpuNotAskedNote =
        "Calletec did not ask where the training will run. Training asks for a graphics card no Mac has, " +
        "so this computer was never one of the answers.";

    public const string RentedGpuChosenNoteOnAMac =
        "The training will run on a GPU you rent in your own RunPod account. Scenes render on the card " +
        "you rent as well. Your photographs go to a small store in a place you allow, one that exists " +
        "only for the length of the run and is deleted when your likeness has arrived. A render's " +
        "likeness goes to a store of the same kind for a session, set on the Cloud GPU screen: one that " +
        "stands only while you are rendering and is deleted within an hour of your last frame, or when " +
        "you close Calletec; nothing stays behind unless you ask it to.";

    /// <summary>The rented choice's note for the places chosen, with scenes rendering on this computer.</summary>
    public static string RentedGpuChosenNoteIn(RunPlaceChoice choice)
        => RentedGpuChosenNoteIn(choice, ScenesRenderHereWhenThisCardCan);

    /// <summary>
    /// The caller supplies the sentence about where scenes render. The public overload passes the
    /// this-computer sentence, and RentedGpuNotAskedNoteIn passes the rented-card sentence.
    /// </summary>
    private static string RentedGpuChosenNoteIn(RunPlaceChoice choice, string renderRoad)
    {
        ArgumentNullException.ThrowIfNull(choice);
        // The place wording is worked out once and used twice, for where the run goes and where
        // the photographs are stored.
        string place = PlaceWords(choice);
        return
            "The training will run in " + place + ", on a GPU you rent in your own RunPod account. " + renderRoad +
            " Your photographs go to a small store in " + place + ", one that exists only for the length of the " +
            "run and is deleted when your likeness has arrived. A render's likeness goes to a store of the same " +
            "kind for a session, set on the Cloud GPU screen: one that stands only while you are rendering and " +
            "is deleted within an hour of your last frame, or when you close Calletec; nothing stays behind unless " +
            "you ask it to.";
    }

    /// <summary>A chosen place, as the choice's own note names it.</summary>
    public static string PlaceWords(RunPlaceChoice choice)
    {
        ArgumentNullException.ThrowIfNull(choice);
        // Anywhere takes precedence, and Regions is not read when it is set.
        if (choice.Anywhere)
        {
            return AnyPlaceRunPodHas;
        }

        // Region names keep the order of choice.Regions.
        string[] names = choice.Regions.Select(Sections.CloudGpu.RunPlaceChoiceCopy.RegionName).ToArray();
        // One name gives "A", two give "A or B", three give "A, B or C". When Anywhere is false at
        // least one region is expected, because with none names[^1] throws
        // IndexOutOfRangeException.
        return names.Length switch
        {
            1 => names[0],
            2 => names[0] + " or " + names[1],
            _ => string.Join(", ", names[..^1]) + " or " + names[^1],
        };
    }

    public static string? NoStoreDataCentreLine(RunPlaceChoice choice)
        => RentedStoreNotPlaceableException.NoPlaceHoldsAStore(choice);

    /// <summary>
    /// The not-asked note always comes first, then a space. A null choice adds the fixed Mac note,
    /// and a choice adds the place-named note with scenes rendering on the rented card.
    /// </summary>
    public static string RentedGpuNotAskedNoteIn(RunPlaceChoice? choice)
        => RentedGpuNotAskedNote + " " + (choice is null ? RentedGpuChosenNoteOnAMac : RentedGpuChosenNoteIn(choice, ScenesRenderRentedTooOnAMac));

    /// <summary>The lead clause, then what fetching the model will take.</summary>
    public static string ModelFetchLine(RentedModelFetch fetch)
    {
        ArgumentNullException.ThrowIfNull(fetch);
        // The lead clause and RentedPlanCopy's wording of the fetch are joined by a single space.
        return ModelFetchLead + " " + RentedPlanCopy.ModelFetch(fetch);
    }

    /// <summary>
    /// A null message counts as empty, which leaves the line ending in "read. " with a trailing
    /// space.
    /// </summary>
    public static string RentedCardsUnreadLine(string message)
        => "The cards RunPod has in stock could not be read. " + (message ?? string.Empty).Trim();

    /// <summary>One card's name, memory, price, run and stock as the start step's page names it.</summary>
    public static string RentedCardLine(
        string shortName,
        double memoryGb,
        decimal? pricePerHour,
        int? estimatedMinutes,
        decimal? estimatedCost,
        RunPodAvailability stock) =>
        RentedCardHead(shortName, memoryGb, pricePerHour) + RowSeparator + RentedRunTail(estimatedMinutes, estimatedCost, stock);

    /// <summary>The reader's own decision — the name, what the card uses, and what it costs to rent this hour.</summary>
    public static string RentedCardHead(string shortName, double memoryGb, decimal? pricePerHour)
    {
        // A null or blank short name throws ArgumentException before any formatting.
        ArgumentException.ThrowIfNullOrWhiteSpace(shortName);
        // The invariant culture keeps a dot as the decimal mark in any locale. For example "RTX
        // 4090", 24 and 0.69 give "RTX 4090 · 24 GB · $0.69 an hour", and 23.5 GB would show as
        // "23.5 GB".
        return
            string.Join(
                RowSeparator,
                shortName.Trim(),
                memoryGb.ToString("0.#", CultureInfo.InvariantCulture) + " GB",
                pricePerHour is { } price
                    ? "$" + price.ToString("0.00", CultureInfo.InvariantCulture) + " an hour"
                    : PriceNotKnown);
    }

    /// <summary>The tail of a rented card's row — how long the run takes on it and what that works out to, then how much of the kind RunPod has free.</summary>
    public static string RentedRunTail(int? estimatedMinutes, decimal? estimatedCost, RunPodAvailability stock)
    {
        // The time, or the not-known phrase, always comes first and the stock word always comes
        // last, so the tail has two or three parts. For example null minutes, null cost and Medium
        // give "time not yet known · some free".
        List<string> facts = new(3)
        {
            estimatedMinutes is { } minutes ? RentedTime(minutes) : TimeNotYetKnown,
        };
        // The cost is left out whenever it is null. RentedCardOption only has a cost when the
        // minutes are known, but this method does not require that.
        if (estimatedCost is { } cost)
        {
            facts.Add("about $" + cost.ToString("0.00", CultureInfo.InvariantCulture));
        }

        facts.Add(StockWord(stock));
        return string.Join(RowSeparator, facts);
    }

    /// <summary>How long a training of the named quality takes on the named card.</summary>
    public static string RentedEstimate(string qualityName, int? estimatedMinutes, string shortName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(shortName);
        string name = shortName.Trim();
        // A blank quality starts the sentence as "Training", while the not-known branch below uses
        // lower-case "training" mid-sentence.
        string quality = string.IsNullOrWhiteSpace(qualityName) ? "Training" : qualityName.Trim();
        return estimatedMinutes is { } minutes
            ? quality + " takes " + RentedTime(minutes) + " on the " + name + "."
            : "How long " + (string.IsNullOrWhiteSpace(qualityName) ? "training" : qualityName.Trim()) + " takes on the " + name + " is not yet known.";
    }

    /// <summary>The time on its own, for a card that wears its own name beside it.</summary>
    public static string RentedEstimateFigure(int? estimatedMinutes)
        => estimatedMinutes is { } minutes ? RentedTime(minutes) + "." : NotYetKnownFigure;

    /// <summary>How long a rented card's run takes, put the way this page says a wait.</summary>
    public static string RentedTime(int estimatedMinutes) => "about " + RentedRunCopy.Waited(TimeSpan.FromMinutes(estimatedMinutes));

    /// <summary>RunPod's word for free capacity, lower-cased for use in the middle of a sentence.</summary>
    public static string StockWord(RunPodAvailability stock)
    {
        // Any value other than Medium or High, including values not listed here, reads as "Few
        // free".
        string word = stock switch
        {
            RunPodAvailability.Medium => "Some free",
            RunPodAvailability.High => "Plenty free",
            _ => "Few free",
        };
        // Only the first letter is lowered, so "Plenty free" becomes "plenty free". The words are
        // fixed and never empty, so word[0] is always there.
        return char.ToLowerInvariant(word[0]) + word[1..];
    }

    /// <summary>Whether a rented training can be paid for, and what the training will cost if it can.</summary>
    public static string RentedCreditCovers(decimal available, decimal required)
        => "Credit " +
            RunPodCost.FormatAvailable(available) +
            " covers this training, which needs " +
            RunPodCost.FormatRequired(required) + " before it starts.";

    /// <summary>
    /// A shorter wording of RentedCreditCovers, with the same RunPodCost formatting for both
    /// amounts.
    /// </summary>
    public static string RentedCreditShort(decimal available, decimal required)
        => "Credit " +
            RunPodCost.FormatAvailable(available) +
            ". This training needs " + RunPodCost.FormatRequired(required) +
            " before it starts.";

    /// <summary>
    /// The run's cost is shown to two decimals in the invariant culture, followed by the margin
    /// wording taken from RunPodSetupCopy.
    /// </summary>
    public static string RentedCreditWhy(decimal cost)
        => "About $" + cost.ToString("0.00", CultureInfo.InvariantCulture) + " for the run, and " + Sections.CloudGpu.RunPodSetupCopy.MarginWords + " in case it runs long.";
}
