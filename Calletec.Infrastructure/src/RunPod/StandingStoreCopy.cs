/*
 * Builds every sentence the standing-store setting shows: constants for the fixed lines and small
 * static functions that take sizes, counts, place names and RunPod's own refusal text and return
 * finished English. The switch and each surface pass in what they read and get back one fixed
 * wording, so the same situation reads the same way everywhere. Nothing here holds state or
 * reaches RunPod. Negative counts and blank place or age words throw argument exceptions rather
 * than produce half a sentence.
 */
namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// The words the keep-the-model-here question shows, written in Calletec rather than on any
/// surface, so the CLI and the desktop say the same things and what they say is checkable
/// without a display. Plain words only: no RunPod ids, no endpoints, nothing a user would have
/// to read twice. The phrase "one that stays on RunPod because you asked, is billed while it
/// exists, and is deleted when you turn this off" is said in full everywhere the store is
/// described, so a user is never shown the store without being told it is billed.
/// </summary>
public static class StandingStoreCopy
{
    /// <summary>The question on each surface, one line.</summary>
    public const string Question = "Keep the model on RunPod between runs";

    /// <summary>The clause that cannot be left out: the name a user asked for, the bill, and the promise that it is deleted when they say so.</summary>
    public const string Clause = "one that stays on RunPod because you asked, is billed while it exists, and is deleted when you turn this off";

    /// <summary>The model's size in the words a sentence uses.</summary>
    public const string ModelSizeWords = "35 GB";

    /// <summary>The confirmation button's own meaning, so turning it off is never confirmed by the word that agreed to the spend.</summary>
    public const string TurnOffConfirm = "Delete it from RunPod";

    /// <summary>Staying turned on, which is what backs out of the confirmation.</summary>
    public const string TurnOffCancel = "Leave it on";

    /// <summary>Why turning it off is refused while a rented run is using it.</summary>
    public const string TurnOffWhileARunIsGoing = "A rented run is using it; turn this off when the run is over.";

    /// <summary>Turning it on cannot be finished without the S3 key.</summary>
    public const string NoS3Key = "Keeping the model on RunPod needs the S3 key pair that carries your likeness to the card, and none is on this computer.";

    /// <summary>RunPod refusing the key Calletec sent, said back to the user; nothing was made when it says this.</summary>
    public const string S3KeyRefused = "RunPod refused the S3 key this computer sent, so nothing was made on your account.";

    /// <summary>The preference file refusing the write; the store is deleted again rather than left outside Calletec's record.</summary>
    public const string NotRecorded = "The choice could not be written on this computer, so nothing was made on your account.";

    /// <summary>What it says once a likeness has arrived, so the user who turned it on is told the store stays.</summary>
    public const string LikenessHomeStoreStays = "Your likeness has arrived. The store stays for your next rented run, one that stays on RunPod because you asked, is billed while it exists, and is deleted when you turn this off.";

    /// <summary>The same, for frames.</summary>
    public const string FramesHomeStoreStays = "Your frames have arrived. The store stays for your next rented run, one that stays on RunPod because you asked, is billed while it exists, and is deleted when you turn this off.";

    /// <summary>The setting row's explanation, in words only, with the cost for the given size.</summary>
    public static string OwnerSentence(int gigabytes)
    {
        // Built in one piece so the Clause constant and the cost words sit inside it; for 35 GB it
        // ends "...deleted when you turn this off: about $2.45 a month for 35 GB while it exists.
        // Either way, the copies on this computer are not touched." A negative size throws from
        // CostWords, not here.
        return "Off, every rented run fetches the model onto the card, "
            + "about " + ModelSizeWords + ", and sends your likeness up, which takes a few "
            + "minutes. On, one store in your own RunPod account holds the model and every "
            + "likeness you train or render on a rented card, " + Clause + ": "
            + CostWords(gigabytes) + ". Either way, the copies on this computer are not touched.";
    }

    /// <summary>The cost in the words a user is shown, never a bare unit rate; the same sentence wherever the store's size is known.</summary>
    public static string CostWords(int gigabytes)
    {
        // Zero is allowed and reads "about $0.00 a month for 0 GB while it exists"; only negative
        // sizes are refused.
        ArgumentOutOfRangeException.ThrowIfNegative(gigabytes);
        // Decimal keeps the product exact before rounding: 40 GB gives 2.80 and 35 GB gives 2.45.
        var monthly = gigabytes * 0.07m;
        // The invariant culture keeps the decimal point a dot on every machine, and the 0.00
        // pattern fixes two places; the first dollar sign is literal text in front of the
        // interpolated amount.
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"about ${monthly:0.00} a month for {gigabytes} GB while it exists");
    }

    /// <summary>
    /// One store's place on the accounts page, in words: where it is, how long it has been
    /// kept, and what it holds, followed by the clause that says it is billed.
    /// </summary>
    public static string StoreLine(string described, string age, string holds)
    {
        // Each part fills a fixed slot and is used untrimmed, so ("50 GB in one place", "kept 3
        // days", "it holds the model and 1 likeness") reads "...: 50 GB in one place, kept 3 days;
        // it holds the model and 1 likeness. It is one...".
        ArgumentException.ThrowIfNullOrWhiteSpace(described);
        ArgumentException.ThrowIfNullOrWhiteSpace(age);
        ArgumentException.ThrowIfNullOrWhiteSpace(holds);
        return "The store for your model is on your account: " + described + ", " + age + "; " + holds
            + ". It is one that stays on RunPod because you asked, is billed while it exists, "
            + "and is deleted when you turn this off.";
    }

    /// <summary>The same line while a rented run is using the store, said where the turn-off is asked for.</summary>
    public static string StoreLineInUse(string described, string age, string holds)
    {
        // Same slots and checks as StoreLine; only the opening and the closing words about the run
        // differ, so the two must be changed together to keep the billed clause identical.
        ArgumentException.ThrowIfNullOrWhiteSpace(described);
        ArgumentException.ThrowIfNullOrWhiteSpace(age);
        ArgumentException.ThrowIfNullOrWhiteSpace(holds);
        return "A rented run is using the store for your model: " + described + ", " + age + "; "
            + holds + ". It is one that stays on RunPod because you asked, is billed while it "
            + "exists, and is deleted when you turn this off, and it cannot be turned off while "
            + "the run is going.";
    }

    /// <summary>
    /// What a store holds, as words: the model, or how many of its files are there, and the
    /// likenesses it holds.
    /// </summary>
    public static string Holds(int modelFilesPresent, int modelFiles, int likenesses)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(modelFilesPresent);
        ArgumentOutOfRangeException.ThrowIfNegative(modelFiles);
        ArgumentOutOfRangeException.ThrowIfNegative(likenesses);
        // The model counts as whole only when files are expected and at least that many are
        // present: (5,5) gives "it holds the model", (3,5) gives "it holds 3 of the model's 5
        // files", and (0,5) or (0,0) falls to the wording that runs straight into the likeness
        // count.
        var model = modelFiles > 0 && modelFilesPresent >= modelFiles
            ? "it holds the model"
            : modelFilesPresent > 0
                ? "it holds " + modelFilesPresent + " of the model's " + modelFiles + " files"
                : "the model arrives with your next rented run and it holds";
        // Zero and one get their own wording so the user never reads "0 likenesses" or "1
        // likenesses".
        var counted = likenesses switch
        {
            0 => "no likeness yet",
            1 => "1 likeness",
            var many => many + " likenesses",
        };
        // The joining word depends on whether any file is present, because the third wording
        // already ends in "it holds": (0,5,2) reads "the model arrives with your next rented run
        // and it holds 2 likenesses", while (5,5,0) reads "it holds the model and no likeness
        // yet".
        return modelFilesPresent > 0 ? model + " and " + counted : model + " " + counted;
    }

    /// <summary>Where the store sits, in words.</summary>
    public static string PlaceLine(string dataCentre)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataCentre);
        // Trimmed so stray spaces around a read value do not show inside the sentence.
        return "It is in " + dataCentre.Trim() + ", the best-stocked place for your card among the "
            + "places you ticked that can hold one; a rented card anywhere you allow reaches it.";
    }

    /// <summary>The command that moves the store, named for the place it moves to so the button on the page says what it does.</summary>
    public static string MoveLabel(string dataCentre)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataCentre);
        return "Move to " + dataCentre.Trim();
    }

    /// <summary>What is underway while the move is: the new store, the old one still deletable, and what arrives on it first.</summary>
    public static string MovingLine(string to, string from, int likenesses)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(to);
        ArgumentException.ThrowIfNullOrWhiteSpace(from);
        ArgumentOutOfRangeException.ThrowIfNegative(likenesses);
        // The verb agrees with what arrives: with no likeness only the model arrives and the old
        // store goes once "it has", otherwise "they have"; 3 gives "the model and your 3
        // likenesses arrive there...", the count written in the invariant culture.
        var what = likenesses switch
        {
            0 => "the model arrives there with your next rented run, and the one in " + from.Trim() + " is deleted once it has",
            1 => "the model and your likeness arrive there with your next rented run, and the one in " + from.Trim() + " is deleted once they have",
            var many => "the model and your " + many.ToString(System.Globalization.CultureInfo.InvariantCulture) + " likenesses arrive there with your next rented run, and the one in " + from.Trim() + " is deleted once they have",
        };
        return "Moving to " + to.Trim() + ": " + what + ".";
    }

    /// <summary>The confirmation's words: what the deletion removes, said in full.</summary>
    public static string TurnOffQuestion(int likenesses)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(likenesses);
        var what = likenesses switch
        {
            0 => "no likeness",
            1 => "1 likeness",
            var many => many + " likenesses",
        };
        return "This deletes the model copy and " + what + " from RunPod. The copies on this computer are not touched.";
    }

    /// <summary>The refused deletion's words; whatever RunPod says is cited after Calletec's own sentence.</summary>
    public static string TurnOffRefused(string theirWords)
    {
        // Blank or null text falls back to the bare sentence; otherwise it is trimmed and every
        // trailing full stop dropped so the parenthesis does not close on a doubled stop: "Volume
        // is busy." becomes "RunPod refused the deletion (Volume is busy)."
        var cited = string.IsNullOrWhiteSpace(theirWords)
            ? "RunPod refused the deletion."
            : "RunPod refused the deletion (" + theirWords.Trim().TrimEnd('.') + ").";
        return cited + " What was to go is listed below and is deleted before the next rented run.";
    }

    /// <summary>Creation's refusal, said with whatever account RunPod gave, so the user can act on it.</summary>
    public static string NotCreated(string theirWords)
    {
        // Same citing rule as TurnOffRefused; the null that WordsOf in the switch returns for a
        // refusal with no inner cause gives the version without parentheses.
        return string.IsNullOrWhiteSpace(theirWords)
            ? "RunPod could not make the room for your model. Nothing is on your account."
            : "RunPod could not make the room for your model (" + theirWords.Trim().TrimEnd('.') + "). Nothing is on your account.";
    }
}
