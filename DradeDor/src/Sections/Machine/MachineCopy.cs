/*
 * Turns machine facts that were already read elsewhere into the labels and sentences the Machine
 * screen shows. It holds fixed words, small formatters for memory, counts and times, and sentence
 * builders that leave out any fact that is blank or shown as the NoValue dash. A builder returns
 * null when it has nothing to say, so callers can pass its result to Sentences or WithRoomBeyond
 * and no empty sentence is left behind. The drive sentences compare exact byte counts against
 * known parts to decide what the room beyond the install is for. The figure they name is the
 * difference of AsSaid-rounded counts, so it agrees with the rounded figures shown beside it.
 * Numbers use the invariant culture, and times are shown in local time as hours and minutes.
 */
using System.Globalization;
using DradeDor.Onboarding.Acquisition;
using Calletec.Core.Training;

namespace DradeDor.Sections.Machine;

/// <summary>
/// The words shown on the Machine screen.
/// </summary>
public static class MachineCopy
{
    /// <summary>
    /// What an empty figure is shown as.
    /// </summary>
    public const string NoValue = "—";

    /// <summary>
    /// What a card with no chosen name is called.
    /// </summary>
    public const string LocalDeviceName = "Graphics card";

    /// <summary>
    /// The name this computer is shown under.
    /// </summary>
    public const string ThisComputer = "This computer";

    /// <summary>The Nothing-is-running cell's text.</summary>
    public const string NothingRunning = "Nothing is running.";

    /// <summary>The local card's text when this computer is doing the work.</summary>
    public const string LocalIsWorking = "This computer is doing the work.";

    /// <summary>The running card's text while photographs and captions are read.</summary>
    public const string RunPreparingOnThisComputer
        = "Waiting while photographs and captions are read.";

    /// <summary>The local card's text when the card is too small to train on.</summary>
    public const string TooSmallToTrain = "This card is too small to train.";

    /// <summary>The local card's text when there is no graphics card to train on.</summary>
    public const string NoCardToTrain = "This computer has no graphics card to train on.";

    /// <summary>The action for renting a GPU.</summary>
    public const string RentAGpu = "Rent a GPU";

    /// <summary>A card with nothing under way.</summary>
    public const string ReadyWord = "Ready";

    /// <summary>A card that is not in use.</summary>
    public const string NotInUseWord = "Not in use";

    /// <summary>A card that is not doing the work under way.</summary>
    public const string NotThisWork = "Not doing this work";

    /// <summary>A local card that cannot take a training run at all.</summary>
    public const string TooSmallWord = "Too small to train";

    /// <summary>A card in use.</summary>
    public const string TrainingWord = "Training";

    /// <summary>A card in use for work that is not training.</summary>
    public const string WorkingWord = "Working";

    /// <summary>A card in use for reading photographs.</summary>
    public const string ReadingWord = "Reading photographs";

    /// <summary>A stopped card.</summary>
    public const string StoppedWord = "Stopped";

    /// <summary>A card that has never reported a reading.</summary>
    public const string NothingReadYetWord = "No readings yet";

    /// <summary>A card that is waiting.</summary>
    public const string WaitingWord = "Waiting";

    /// <summary>A part that falls short of what Calletec needs.</summary>
    public const string TooLittleForCalletec = "Too little";

    /// <summary>A card that cannot train.</summary>
    public const string CannotTrainWord = "Cannot train";

    /// <summary>Something that is not installed yet.</summary>
    public const string NotInstalledYetWord = "Not installed yet";

    /// <summary>A part that clears what Calletec needs.</summary>
    public const string EnoughForCalletec = "Enough";

    /// <summary>A card drawing all the power it is allowed.</summary>
    public const string AtItsCap = "at its cap";

    /// <summary>A card slowed by heat.</summary>
    public const string SlowedByHeat = "slowed by heat";

    /// <summary>The label over a card's load.</summary>
    public const string LoadLabel = "Load";

    /// <summary>What the card flags do and do not cause.</summary>
    public const string ShownNeverActedOn = "Shown, never acted on: Calletec does not slow, pause or stop a run because of one.";

    /// <summary>How much history a card's line holds.</summary>
    public const string HistoryWindow = "The line is the last 60 readings.";

    /// <summary>How much history the local card's line holds.</summary>
    public const string LocalHistoryWindow = "The line is the last 60 readings, one every 2 seconds.";

    /// <summary>A card that has not yet sent a reading.</summary>
    public const string NothingReadYet = "No reading has arrived from this card yet.";

    /// <summary>The label of the heat flag.</summary>
    public const string SlowedByHeatLabel = "Slowed by heat";

    /// <summary>The label of the power cap flag.</summary>
    public const string SlowedAtThePowerCapLabel = "Slowed at the power cap";

    /// <summary>What being at the power cap means.</summary>
    public const string AtItsCapMeaning = "At its power cap, the card draws all the power it is allowed.";

    /// <summary>The drive caption when this computer trains here.</summary>
    public const string NeededForLocalTraining = "Needed for local training";

    /// <summary>The drive caption when this computer does not train here.</summary>
    public const string NeededHere = "Needed here";

    /// <summary>
    /// The id of a local adapter: <c>local</c> for the first, <c>local-n</c> for the others.
    /// </summary>
    public static string LocalAdapterId(int index)
        => index == 0
            ? "local"
            : string.Create(CultureInfo.InvariantCulture, $"local-{index}");

    /// <summary>A memory figure in gigabytes.</summary>
    public static string AdapterMemory(int? totalMb)
        => totalMb is > 0
            ? (totalMb.Value / 1024.0).ToString("F0", CultureInfo.InvariantCulture) + " GB"
            : NoValue;

    /// <summary>
    /// The card's companion text while this computer is training on it.
    /// </summary>
    public static string TrainingOn(string cardName)
        => string.IsNullOrWhiteSpace(cardName)
            ? "Training on this computer."
            : string.Create(CultureInfo.InvariantCulture, $"Training on the {cardName.Trim()}.");

    /// <summary>
    /// The rented card's companion text while its run is working.
    /// </summary>
    public static string RentedAreWorking(int rentedCount)
        => rentedCount == 1
            ? "One rented card is working."
            : string.Create(CultureInfo.InvariantCulture, $"{rentedCount} rented cards are working.");

    /// <summary>
    /// <see cref="RentedAreWorking"/> for when this computer's card is under
    /// way at the same time as the rented runs.
    /// </summary>
    public static string RentedAndLocalAreWorking(int rentedCount)
        => rentedCount == 1
            ? "One rented card is working, and so is this computer."
            : string.Create(
                CultureInfo.InvariantCulture,
                $"{rentedCount} rented cards are working, and so is this computer.");

    /// <summary>
    /// The rented card's companion text once runs have stopped.
    /// </summary>
    /// <remarks>
    /// A single stopped run names the time it stopped; several name their
    /// count, so they are not reported as a single one.
    /// </remarks>
    public static string RentedStopped(int stoppedCount, DateTimeOffset lastStoppedAt)
        => stoppedCount == 1
            ? "One stopped at " + lastStoppedAt.LocalDateTime.ToString("HH:mm", CultureInfo.InvariantCulture) + "."
            : string.Create(
                CultureInfo.InvariantCulture,
                $"{stoppedCount} stopped.");

    /// <summary>
    /// The companion text once the rented cards have stopped, with the time
    /// the last of them stopped.
    /// </summary>
    public static string SittingStopped(int cardCount, DateTimeOffset lastStoppedAt)
        => cardCount == 1
            ? "The rented card stopped at " + lastStoppedAt.LocalDateTime.ToString("HH:mm", CultureInfo.InvariantCulture) + "."
            : string.Create(
                CultureInfo.InvariantCulture,
                $"The {cardCount} rented cards stopped, the last at {lastStoppedAt.LocalDateTime:HH:mm}.");

    /// <summary>
    /// How old a card's latest reading is.
    /// </summary>
    public static string ReadingFreshness(int seconds) => seconds switch
    {
        0 => "Reading is current.",
        1 => "Reading is 1 second old.",
        _ => string.Create(CultureInfo.InvariantCulture, $"Reading is {seconds} seconds old."),
    };

    /// <summary>
    /// The companion text once a card has stopped reporting.
    /// </summary>
    public static string StreamStopped(DateTimeOffset stoppedAt)
        => string.Create(
            CultureInfo.InvariantCulture,
            $"Stopped reporting at {stoppedAt.LocalDateTime:HH:mm}.");

    /// <summary>
    /// A run the worker is doing, named as a sentence — "Worker reading photographs."
    /// </summary>
    /// <remarks>
    /// <paramref name="detail"/> is the words after "Worker ".
    /// </remarks>
    public static string Worker(string detail)
        => string.Create(CultureInfo.InvariantCulture, $"Worker {detail}.");

    /// <summary>
    /// The driver, compute capability and PCI bus of a card, joined in that
    /// order once present and skipped when not.
    /// </summary>
    /// <remarks>
    /// Null when none of them is known.
    /// </remarks>
    public static string? CardFacts(string driverVersion, string computeCapability, string pciBus)
    {
        // The capacity matches the three facts that can be added, and the order of the checks
        // below fixes their order in the sentence.
        var parts = new List<string>(3);

        // A blank or dash value skips its fact entirely, so an unknown driver leaves no "driver
        // version —" in the sentence.
        if (!IsNoValue(driverVersion))
        {
            parts.Add("driver version " + driverVersion);
        }

        if (!IsNoValue(computeCapability))
        {
            parts.Add("compute capability " + computeCapability);
        }

        if (!IsNoValue(pciBus))
        {
            parts.Add("PCI bus " + pciBus);
        }

        // With none of the three known, the caller gets null and can leave the sentence out rather
        // than show an empty one.
        if (parts.Count == 0)
        {
            return null;
        }

        // The joined text starts in lower case because each part has a lower-case prefix, so only
        // the first letter is raised below.
        var sentence = string.Join(", ", parts);

        // Parts is non-empty here and each part has a fixed non-empty prefix, so index 0 is always
        // present. For example, with only a compute capability of 8.6 known, the result is
        // "Compute capability 8.6.".
        return char.ToUpperInvariant(sentence[0]) + sentence[1..] + ".";
    }

    /// <summary>
    /// The worker's flags, each in its own clause ending in a full stop.
    /// </summary>
    /// <remarks>
    /// Null when no flag is raised.
    /// </remarks>
    public static string? Flags(string heat, string powerCap)
    {
        // Each raised flag is already a full sentence with its own capital and full stop, so no
        // case fixing is needed, unlike in CardFacts.
        var parts = new List<string>(2);

        if (!IsNoValue(heat))
        {
            parts.Add("Slowed by heat: " + heat + ".");
        }

        if (!IsNoValue(powerCap))
        {
            parts.Add("Slowed at the power cap: " + powerCap + ".");
        }

        // Both raised gives "Slowed by heat: A. Slowed at the power cap: B.", one raised gives
        // that clause alone, and neither gives null.
        return parts.Count == 0 ? null : string.Join(" ", parts);
    }

    /// <summary>
    /// The sentence for a card that is installed but too small to train on.
    /// </summary>
    public static string TooSmallBecause(string cardMemory, string needs)
        => string.Create(
            CultureInfo.InvariantCulture,
            $"{cardMemory} of video memory. Training needs {needs}, so it runs on a GPU you rent.");

    /// <summary>
    /// How much memory training needs.
    /// </summary>
    public static string ToTrain(string needs)
        => string.Create(CultureInfo.InvariantCulture, $"{needs} to train");

    /// <summary>
    /// The processor with its logical processor count, each said only when
    /// it is known.
    /// </summary>
    /// <remarks>
    /// Null when neither is known, so a caller puts no sentence in place rather
    /// than a label over nothing.
    /// </remarks>
    public static string? Processor(string name, string logicalProcessors)
        => IsNoValue(name)
            ? (IsNoValue(logicalProcessors) ? null : logicalProcessors + " logical processors.")
            : (IsNoValue(logicalProcessors)
                ? name + "."
                : name + ", " + logicalProcessors + " logical processors.");

    /// <summary>
    /// The total memory with its speed, when known.
    /// </summary>
    /// <remarks>
    /// Null when the installed memory is not known.
    /// </remarks>
    public static string? Memory(string installed, string speed)
        => IsNoValue(installed)
            ? null
            : (IsNoValue(speed)
                ? installed + " of memory installed."
                : installed + " of memory installed, at " + speed + ".");

    /// <summary>
    /// Whether the processor and the memory both clear Calletec's need, said as
    /// one sentence, and null when neither falls short and one is not known.
    /// </summary>
    public static string? ForCalletec(bool? processorEnough, bool? memoryEnough)
        => processorEnough == null && memoryEnough == null
            ? null
            : processorEnough == false && memoryEnough == false
                ? "Too little processor and memory for Calletec."
                : processorEnough == false
                    ? "Too little processor for Calletec."
                    : memoryEnough == false
                        ? "Too little memory for Calletec."
                        : processorEnough == true && memoryEnough == true
                            ? "Enough for Calletec."
                            : null;

    /// <summary>
    /// The sentence <c>Calletec needs</c> <paramref name="toBegin"/> to begin
    /// and about <paramref name="inAll"/> in all.
    /// </summary>
    /// <remarks>
    /// Both figures are passed in already worded.
    /// </remarks>
    public static string DriveNeeds(string toBegin, string inAll)
        => string.Create(CultureInfo.InvariantCulture, $"Calletec needs {toBegin} to begin and about {inAll} in all.");

    /// <summary>
    /// What the install comes to and what Calletec needs on the drive. The
    /// "in all" clause is dropped when <paramref name="inAll"/> is blank, and
    /// <paramref name="roomBeyond"/> follows when there is one.
    /// </summary>
    public static string DriveComesAndNeeds(string install, string toBegin, string inAll,
        string? roomBeyond = null)
    {
        // A null, empty or whitespace-only inAll picks the shorter form, which has no "in all"
        // clause.
        var sentence = string.IsNullOrWhiteSpace(inAll)
            ? string.Create(CultureInfo.InvariantCulture,
                $"{install} installs here. Calletec needs {toBegin} free to begin.")
            : string.Create(CultureInfo.InvariantCulture,
                $"{install} installs here. Calletec needs {toBegin} free to begin and about {inAll} in all.");

        // roomBeyond is normally the result of RoomBeyondInstall and may be null, in which case
        // the sentence is returned unchanged.
        return WithRoomBeyond(sentence, roomBeyond);
    }

    /// <summary>
    /// A decimal gigabyte (10^9 bytes) is the room the download works in. It is matched exactly
    /// against the room beyond the install in the cases below, so any other value falls through to
    /// the generic wordings.
    /// </summary>
    private const long DownloadWorkRoomBytes = 1_000_000_000;

    /// <summary>
    /// What the free room Calletec needs beyond its install is for.
    /// </summary>
    /// <remarks>
    /// Null when there is no install to take it off, when the minimum is not
    /// larger than the install, or when both are said as the same figure.
    /// </remarks>
    public static string? RoomBeyondInstall(long comesBytes, long minimumFreeBytes, bool savesHere)
    {
        // This returns null when there is no install to subtract, when the minimum is no larger
        // than the install, or when ByteSize.About words both alike. In any of these cases, a
        // sentence about "the other" room would name nothing or contradict the figures shown.
        if (comesBytes <= 0
            || minimumFreeBytes <= comesBytes
            || string.Equals(ByteSize.About(comesBytes), ByteSize.About(minimumFreeBytes), StringComparison.Ordinal))
        {
            return null;
        }

        // The exact difference is used only to recognise which parts make up the room. The figure
        // that is said comes from the rounded counts on the next line.
        var roomBeyond = minimumFreeBytes - comesBytes;
        // The rounded counts are subtracted, not the exact bytes. For example, an install of 2.36
        // GB is said as 2.4 GB and a minimum of 5.04 GB as 5.0 GB. That gives 2.6 GB, which adds
        // up with the shown figures, where the exact 2.68 GB would not.
        var other = ByteSize.About(AsSaid(minimumFreeBytes) - AsSaid(comesBytes));
        // The saved-version room is computed for default TrainingSettings with no resume plan. It
        // counts only when saving here, and the match below holds only when the minimum exceeds
        // the install by exactly this plus the download room.
        var savedVersionsBytes = savesHere
            ? HardwareMath.TrainingDiskBytes(new TrainingSettings(), (Calletec.Worker.Training.ResumePlan?)null)
            : 0L;

        // The comparison is exact byte equality, so a remainder that is off by even one byte drops
        // to the generic training sentence at the end.
        if (savesHere && roomBeyond == savedVersionsBytes + DownloadWorkRoomBytes)
        {
            return string.Create(
                CultureInfo.InvariantCulture,
                $"The other {other} is room for the first training's saved versions, and for the download to work in.");
        }

        // When not saving here, a remainder of exactly the download room gets the download-only
        // wording.
        if (!savesHere && roomBeyond == DownloadWorkRoomBytes)
        {
            return string.Create(
                CultureInfo.InvariantCulture,
                $"The other {other} is room for the download to work in.");
        }

        // The positive check keeps a zero unpack room from reaching this test. With a zero room,
        // this case would be the download-only case, which has already been handled above.
        if (!savesHere
            && AcquisitionFootprint.ImageToolsUnpackRoomBytes > 0
            && roomBeyond == AcquisitionFootprint.ImageToolsUnpackRoomBytes + DownloadWorkRoomBytes)
        {
            return string.Create(
                CultureInfo.InvariantCulture,
                $"The other {other} is room for the tools to unpack in and for the download to work in.");
        }

        // Any other remainder when not saving here is described only as room for Calletec to work
        // in.
        if (!savesHere)
        {
            return string.Create(
                CultureInfo.InvariantCulture,
                $"The other {other} is room for Calletec to work in.");
        }

        // The only way to reach here is when saving here but the remainder is not exactly the
        // saved versions plus the download room.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"The other {other} is room for training to work in.");
    }

    /// <summary>
    /// A byte count as it is said: whole gigabytes from 10 GB, otherwise the
    /// figure in gigabytes, megabytes or kilobytes rounded to one decimal
    /// under 100 and to a whole number above.
    /// </summary>
    internal static long AsSaid(long bytes)
    {
        // From 10 GB upward, the count is whole decimal gigabytes: 12_600_000_000 becomes
        // 13_000_000_000. Math.Round on a double rounds a midpoint to even, so 12_500_000_000
        // becomes 12_000_000_000.
        if (bytes >= 10_000_000_000)
        {
            return (long)Math.Round(bytes / 1e9) * 1_000_000_000L;
        }

        // The unit is chosen by decimal thresholds. Below 1000 the divisor is 1, and the count is
        // kept as a whole number of bytes.
        var divisor = bytes >= 1_000_000_000 ? 1e9
            : bytes >= 1_000_000 ? 1e6
            : bytes >= 1_000 ? 1e3
            : 1d;
        var figure = bytes / divisor;
        // Below 100 with a unit, one decimal is kept; otherwise the figure is a whole number. So
        // 345_600_000 is said as 346 MB and 1_234_567 as 1.2 MB, while 99.96 MB formats as
        // "100.0".
        var text = figure < 100 && divisor > 1
            ? figure.ToString("0.0", CultureInfo.InvariantCulture)
            : figure.ToString("0", CultureInfo.InvariantCulture);
        // Parsing the formatted text back makes the returned count equal exactly what the wording
        // shows. Rounding the product clears floating-point error such as 1.2 × 1e6 landing just
        // under 1_200_000.
        return (long)Math.Round(
            double.Parse(text, CultureInfo.InvariantCulture) * divisor);
    }

    /// <summary>
    /// What the room in all beyond the install is for, said only on a first
    /// install where that room is exactly 5 GB.
    /// </summary>
    public static string? RoomInAll(long comesBytes, long inAllBytes, bool savesHere)
    {
        // This returns null when saving here, when there is no install figure, or when the gap
        // between the total and the install is anything other than exactly 5_000_000_000 bytes.
        if (savesHere || comesBytes <= 0 || inAllBytes - comesBytes != AcquisitionFootprint.WorkingMarginBytes)
        {
            return null;
        }

        // The total is worded directly, but the share below is taken from the rounded counts so
        // the two figures agree as said.
        var inAll = ByteSize.About(inAllBytes);
        // For example, with an install of 7.46 GB and a total of 12.46 GB, the rounded counts are
        // 7.5 GB and 12 GB. The sentence then names 4.5 GB, which matches the figures the reader
        // sees rather than the exact 5 GB gap.
        var toBegin = ByteSize.About(AsSaid(inAllBytes) - AsSaid(comesBytes));

        return string.Create(
            CultureInfo.InvariantCulture,
            $"Of the {inAll} in all, {toBegin} is room for your projects and pictures.");
    }

    /// <summary>
    /// Non-blank sentences joined with single spaces, so an absent fact leaves
    /// no empty sentence space behind.
    /// </summary>
    internal static string Sentences(params string[] sentences)
        => string.Join(" ", sentences.Where(sentence => !string.IsNullOrEmpty(sentence)));

    /// <summary>
    /// <paramref name="sentence"/> then the room sentence, or the sentence
    /// alone where there is none.
    /// </summary>
    internal static string WithRoomBeyond(string sentence, string? roomBeyond)
        => string.IsNullOrEmpty(roomBeyond) ? sentence : sentence + " " + roomBeyond;

    /// <summary>
    /// The heading's caption under the figure.
    /// </summary>
    public static string DriveInstallCaption(bool trainsHere)
        => trainsHere ? NeededForLocalTraining : NeededHere;

    /// <summary>
    /// The first companion sentence: what Calletec needs — and what local
    /// training needs when the machine is one that will train here too.
    /// </summary>
    public static string DriveInstallSentence(string install, bool trainsHere)
        => trainsHere
            ? "Local training needs " + Whole(install) + "."
            : "Calletec needs " + Whole(install) + " here.";

    /// <summary>
    /// The second companion sentence: the other two marks on the drive.
    /// </summary>
    public static string DriveMarksSentence(string toBegin, string inAll)
        => "Calletec needs " + Whole(toBegin) + " to begin, about " + Whole(inAll) + " in all.";

    /// <summary>
    /// The sentence naming only what Calletec needs to begin.
    /// </summary>
    public static string DriveBeginSentence(string toBegin)
        => "Calletec needs " + Whole(toBegin) + " to begin.";

    /// <summary>
    /// Joins a figure's words without a line break between them, so a wrapping
    /// companion sentence cannot say "1 863" on one line and "GB" on the next.
    /// </summary>
    private static string Whole(string figure)
        => figure.Replace(' ', '\u00a0');

    /// <summary>
    /// The third companion sentence: the drive's free room.
    /// </summary>
    public static string DriveFree(string free)
        => free + ".";

    /// <summary>The name a rented card is shown under.</summary>
    public static string RentedDeviceName(int ordinal)
        => string.Create(CultureInfo.InvariantCulture, $"Rented card {ordinal}");

    /// <summary>
    /// Null, empty, whitespace and the exact NoValue dash all count as unknown. This lets callers
    /// pass display-ready figures straight in without stripping the dash first.
    /// </summary>
    private static bool IsNoValue(string value)
        => string.IsNullOrWhiteSpace(value) || string.Equals(value, NoValue, StringComparison.Ordinal);
}
