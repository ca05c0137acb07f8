/*
 * Holds every label, caption and tip the rental card shows, as constants, along with formatters
 * that turn counts, sizes and dollar amounts into sentences. The formatters use the invariant
 * culture for numbers and money, so figures always print with a dot decimal and ignore the user's
 * locale. Money prints to two decimal places. Singular or plural wording is chosen from the count
 * each formatter is given. Required top-ups are formatted by RunPodCost.FormatRequired, and rented
 * time and durations are formatted by the copy classes of the training and render sections, so the
 * card matches the wording used there.
 */
using System.Globalization;
using DradeDor.Sections.NewLikeness;
using Calletec.Infrastructure.RunPod;

namespace DradeDor.Sections.CloudGpu;

/// <summary>The words the rental card shows.</summary>
public static class CloudGpuStatusCopy
{
    /// <summary>
    /// The status words are plain constants, so views can compare against them as well as show
    /// them.
    /// </summary>
    public const string Ready = "Ready";

    public const string Connected = "Connected";

    /// <summary>
    /// Kept apart from CheckingCaption, which has the same text, so the status and the caption can
    /// be reworded separately.
    /// </summary>
    public const string Checking = "Checking";

    /// <summary>
    /// Kept apart from NotReadyCaption for the same reason: same text, separate use.
    /// </summary>
    public const string NotReady = "Not ready";

    /// <summary>No credit is spent until a run is made.</summary>
    public const string NotInUse = "Not in use";

    public const string CreditAtRunPod = "Credit at RunPod";

    /// <summary>What a figure is before it is read, and when what was read is not a figure.</summary>
    public const string NoFigure = "—";

    /// <summary>What the credit figure is before the first reading.</summary>
    public const string ReadingTheCredit = "Reading your credit";

    public const string CouldNotReadTheCredit = "Calletec could not read your credit.";

    /// <summary>
    /// Goes with TryAgainHelp below, which is the tip for this button.
    /// </summary>
    public const string TryAgain = "Try again";

    public const string TryAgainHelp = "Reads your credit again.";

    public const string LessThanOne = "Less than one training";

    public const string TrainingsTheCreditCovers = "Trainings the credit covers";

    /// <summary>
    /// Goes with AddCreditHelp, the tip that says the button opens a browser page.
    /// </summary>
    public const string AddCredit = "Add credit";

    public const string AddCreditHelp = "Opens RunPod's billing page in your browser.";

    public const string CountedFromThePhotographs = "Choose photographs to see how many trainings it covers.";

    public const string NotYetKnownOnThisCard = "How many trainings it covers is not yet known on this card.";

    public const string CoversTheRunNotTheMargin = "Your credit covers the run, not the margin. Start anyway asks first.";

    public const string DoesNotCoverTheRun = "Your credit does not cover the run.";

    public const string OnYourRunPodAccount = "On your RunPod account";

    /// <summary>
    /// Fixed text, not a count taken from the account.
    /// </summary>
    public const string TwoEndpoints = "2 endpoints";

    /// <summary>
    /// Goes with EndpointsTip: an idle endpoint has zero workers and is billed nothing.
    /// </summary>
    public const string IdleNothing = "Idle · $0";

    public const string Endpoints = "Endpoints";

    public const string CheckingCaption = "Checking";

    public const string NotReadyCaption = "Not ready";

    public const string MadeWhenNeeded = "Made when a run needs them";

    public const string SeeWhy = "See why";

    public const string NoStore = "No store";

    public const string NothingBilled = "Nothing billed";

    public const string Stores = "Stores";

    public const string ReadingCaption = "Reading";

    public const string CouldNotRead = "Could not read";

    public const string ForYourRenders = "For your renders";

    public const string InUse = "In use";

    public const string TheModelOnRunPod = "The model on RunPod";

    public const string MayBeAnotherComputers = "May be another computer's";

    /// <summary>
    /// The singular form. LeftBehind treats only counts above one as plural, so a count of one or
    /// less reads "Left behind" and fits this sentence.
    /// </summary>
    public const string LeftBehindTip = "A run's store is one that exists only for the length of the run and is deleted when your likeness has arrived; this one was left behind.";

    /// <summary>The plural wording of <see cref="LeftBehindTip"/>.</summary>
    public const string LeftBehindTipMany = "A run's store is one that exists only for the length of the run and is deleted when your likeness has arrived; these were left behind.";

    public const string EndpointsTip = "At zero workers they run nothing and are billed nothing.";

    public const string On = "On";

    public const string Off = "Off";

    public const string Anywhere = "Anywhere";

    /// <summary>
    /// The wording differs from the constant's name; the card shows "No place".
    /// </summary>
    public const string NoPlaceTicked = "No place";

    /// <summary>
    /// Shows "None ticked", which differs from NoPlaceTicked's "No place" even though the two names
    /// are parallel.
    /// </summary>
    public const string NoCardTicked = "None ticked";

    public const string CardTip = "The Train step starts from this card; its list, right before Start, can pick another.";

    public const string AfterARender = "After a render";

    public const string OpenToChoose = "Open to choose. Each choice shows its cost.";

    public const string OnThisComputer = "On this computer";

    /// <summary>
    /// The three keys named here are the three counted by KeysValue, which clamps its count to 0–3
    /// and so never shows more than "3 of 3".
    /// </summary>
    public const string KeysTip = "Account key, run key and S3 key pair, all on this computer.";

    public const string KeysTipQuiet = "Open to replace or remove one.";

    /// <summary>How many trainings the credit covers.</summary>
    public static string Covers(int trainings) =>
        trainings != 1
            ? $"Covers {trainings.ToString(CultureInfo.InvariantCulture)} trainings"
            : "Covers 1 training";

    /// <summary>One training's required top-up on a GPU card.</summary>
    /// <param name="required">The required top-up with its margin.</param>
    /// <param name="card">The GPU card the count is of.</param>
    public static string EachOn(decimal required, string card) =>
        $"About {RunPodCost.FormatRequired(required)} each on the {card}";

    /// <summary>The one-line estimate of what a training needs.</summary>
    /// <param name="required">The required top-up with its margin.</param>
    public static string TrainingNeeds(decimal required) =>
        $"A training here needs about {RunPodCost.FormatRequired(required)}";

    /// <summary>One training's rented time, card, hourly rate and cost.</summary>
    /// <param name="minutes">The rented time to print.</param>
    /// <param name="card">The GPU card kind.</param>
    /// <param name="rate">The hourly rate the line's cost is at.</param>
    /// <param name="cost">The line's own cost.</param>
    public static string ATrainingHere(int minutes, string card, decimal rate, decimal cost) =>
        $"A training here is {TrainingExecutionChoiceCopy.RentedTime(minutes)} on the {card}" +
        string.Create(CultureInfo.InvariantCulture, $" at ${rate:0.00} an hour, about ${cost:0.00}.");

    /// <summary>The gauge hint naming the margin.</summary>
    /// <param name="required">The required top-up with its margin.</param>
    public static string EachSquare(decimal required) =>
        $"Calletec asks for {RunPodSetupCopy.MarginWords} before a run starts, {RunPodCost.FormatRequired(required)}, in case it runs long. Each square is one of those.";

    /// <summary>The cost hint: the required top-up, the run's cost and the margin.</summary>
    /// <param name="required">The required top-up with its margin.</param>
    /// <param name="cost">The run's own cost.</param>
    public static string NeedsBeforeItStarts(decimal required, decimal cost) =>
        string.Create(CultureInfo.InvariantCulture,
            $"A training here needs about {RunPodCost.FormatRequired(required)} before it starts: about ${cost:0.00} for the run, and {RunPodSetupCopy.MarginWords} in case it runs long.");

    /// <summary>How many stores were left behind.</summary>
    public static string LeftBehind(int count) =>
        count > 1 ? $"{count.ToString(CultureInfo.InvariantCulture)} left behind" : "Left behind";

    /// <summary>What a store costs while it sits there.</summary>
    /// <param name="gigabytes">The store's size.</param>
    /// <param name="dataCentre">The data centre the store is placed in.</param>
    /// <param name="monthly">The store's monthly bill.</param>
    public static string StoreCaption(int gigabytes, string dataCentre, decimal monthly) =>
        string.Create(CultureInfo.InvariantCulture, $"{gigabytes} GB · {dataCentre} · ${monthly:0.00} a month");

    /// <summary>What the held stores bill, in all or each.</summary>
    /// <param name="monthly">Each held store's monthly bill.</param>
    public static string StoresCaption(IReadOnlyList<decimal> monthly)
    {
        // Throws on a null list. An empty list is allowed and reads "0 stores · $0.00 a month
        // each".
        ArgumentNullException.ThrowIfNull(monthly);

        // Rounds each bill to cents before comparing, so bills that differ only below a cent count
        // as one price. For example, 1.004 and 0.996 both round to 1.00, giving "2 stores · $1.00
        // a month each".
        var sizes = monthly.Select(each => decimal.Round(each, 2)).ToArray();
        // Different prices are summed: [1.40, 2.10] gives "2 stores · $3.50 a month in all". Equal
        // prices print the first one as the price of each store.
        return sizes.Distinct().Count() > 1
            ? string.Create(CultureInfo.InvariantCulture, $"{sizes.Length} stores · ${sizes.Sum():0.00} a month in all")
            : string.Create(CultureInfo.InvariantCulture, $"{sizes.Length} {(sizes.Length == 1 ? "store" : "stores")} · ${sizes.FirstOrDefault():0.00} a month each");
    }

    /// <summary>The caption for a store in use by a rented run.</summary>
    /// <param name="gigabytes">The store's size.</param>
    /// <param name="dataCentre">The data centre the store is in.</param>
    public static string InUseCaption(int gigabytes, string dataCentre) =>
        string.Create(CultureInfo.InvariantCulture, $"{gigabytes} GB · {dataCentre} · a rented run");

    /// <summary>The caption for a kept store and how many likenesses name it.</summary>
    /// <param name="gigabytes">The store's size.</param>
    /// <param name="dataCentre">The data centre the store is in.</param>
    /// <param name="likenesses">How many likenesses named the store.</param>
    public static string StandingCaption(int gigabytes, string dataCentre, int likenesses) =>
        string.Create(CultureInfo.InvariantCulture, $"{gigabytes} GB · {dataCentre} · ") +
        (likenesses == 1 ? "1 likeness" : $"{likenesses.ToString(CultureInfo.InvariantCulture)} likenesses");

    /// <summary>What the held stores are billed a month while they exist.</summary>
    /// <param name="monthly">Each held store's monthly bill.</param>
    public static string BilledWhileItExists(IReadOnlyList<decimal> monthly)
    {
        // Throws on a null list. An empty list sums to zero and takes the singular sentence.
        ArgumentNullException.ThrowIfNull(monthly);

        // Each bill is rounded to cents before summing, so the total matches the cents shown
        // elsewhere: [1.004, 2.006] becomes 1.00 + 2.01 = 3.01.
        var total = monthly.Sum(each => decimal.Round(each, 2));
        // Picks the wording by how many stores there are, not by whether their prices differ as
        // StoresCaption does: two stores read "in all", and one or none read "while it exists".
        return monthly.Count > 1
            ? string.Create(CultureInfo.InvariantCulture, $"Billed ${total:0.00} a month in all while they exist.")
            : string.Create(CultureInfo.InvariantCulture, $"Billed ${total:0.00} a month while it exists.");
    }

    /// <summary>The estimated monthly bill of a store of the given size, at $0.07 a gigabyte.</summary>
    /// <param name="gigabytes">The assumed size.</param>
    public static string AMonthWhileItExists(int gigabytes) =>
        string.Create(CultureInfo.InvariantCulture, $"About ${gigabytes * 0.07m:0.00} a month while it exists");

    /// <summary>The card and, when known, its hourly rate.</summary>
    /// <param name="rate">The hourly rate, or no value when there is none to name yet.</param>
    public static string CardValue(string card, decimal? rate) =>
        rate is { } value ? string.Create(CultureInfo.InvariantCulture, $"{card} · ${value:0.00} an hour") : card;

    /// <summary>The store life and warm state after a render.</summary>
    /// <param name="storeLife">The saved store life's short word.</param>
    /// <param name="warm">The warm state's own word.</param>
    public static string AfterARenderValue(string storeLife, string warm) => $"Store {storeLife} · Card ready: {warm}";

    /// <summary>The short words a saved render store life reads as.</summary>
    /// <param name="life">The saved life.</param>
    public static string ShortStoreLife(RenderStoreLife life)
    {
        // A null life throws before any of its fields are read.
        ArgumentNullException.ThrowIfNull(life);

        // Checked first, so "until deleted" wins even when a quiet period is also set.
        if (life.IsUntilDeleted) return "until deleted";

        // A quiet period is put into words by RenderSessionCopy.DurationWords with false as its
        // second argument. Without a quiet period the life reads "until closed".
        return life.QuietPeriod is { } quiet
            ? RenderSessionCopy.DurationWords(quiet, false)
            : "until closed";
    }

    /// <summary>How many of the three keys are on this PC.</summary>
    /// <param name="held">How many of the three keys are held.</param>
    public static string KeysValue(int held) =>
        $"{Math.Clamp(held, 0, 3).ToString(CultureInfo.InvariantCulture)} of 3";

    /// <summary>
    /// The label of the button that leaves the card's detail.
    /// </summary>
    public const string Back = "Back";

    /// <summary>How long Calletec waits for RunPod's balance.</summary>
    public static readonly TimeSpan CreditReadTimeout = TimeSpan.FromSeconds(10);
}
