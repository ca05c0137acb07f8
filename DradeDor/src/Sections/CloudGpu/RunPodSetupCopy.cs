/*
 * Holds the RunPod setup wizard's wording: mostly fixed strings, plus a few small builders that
 * join a live value into a sentence. The fixed strings are compile-time constants, and
 * DataPlaneReadAndWrite is itself joined from two of them at compile time. The builders are the
 * keys chip, the spoken step name, the margin note and the credit label, and they add a count, a
 * balance or a reading to fixed words. KeysIn clamps its count to the range 0 to 3, so 5 reads "3
 * of 3 in" and -1 reads "0 of 3 in". CreditUnreadReason turns a RunPodCreditReading into the
 * sentence that explains a missing balance, and returns an empty string when there is nothing to
 * explain.
 */
using System;
using System.Globalization;

namespace DradeDor.Sections.CloudGpu;

/// <summary>
///     The RunPod setup wizard's words, in one place.
/// </summary>
/// <remarks>
///     They are here rather than inlined in the view because some of them are joined by more than the
///     eye: the credit tile's margin note is a sentence plus a phrase, the money chip's credit label is
///     a balance plus a word, refusals arrive as raw error text, and the "N of 3" chip is built from how
///     many keys are held and is read aloud.
///
///     <para>
///     No step carries a Revoke. A key removed in Calletec is never revoked at RunPod, and the copy
///     says so rather than leaving a live account key to be guessed about.
///     </para>
/// </remarks>
public static class RunPodSetupCopy
{
    /// <summary>The first of the three steps.</summary>
    public const string AccountStep = "Account";
    /// <summary>The middle of the three steps.</summary>
    public const string KeysStep = "Keys";
    /// <summary>The last of the three steps.</summary>
    public const string CheckStep = "Check";

    /// <summary>The label on every button that goes on to the Keys step, so it is never retyped wrongly.</summary>
    public const string NextToKeys = "Next: Keys";
    /// <summary>The label on every button that goes on to the Check step.</summary>
    public const string NextToCheck = "Next: Check";
    /// <summary>The wizard's own primary action once the setup is standing.</summary>
    public const string Done = "Done";
    /// <summary>The back half of every navigation pair.</summary>
    public const string Back = "Back";

    /// <summary>Where a key's value lives still: this computer, never RunPod and never Calletec.</summary>
    public const string ThisComputer = "This computer";

    /// <summary>The where chip's own line, on the chip and in the dialog it opens.</summary>
    public const string ThisComputerLine = "Your keys stay here";

    /// <summary>What "This computer" means, opened from the where chip; the key itself never travels.</summary>
    public const string ThisComputerTip =
        "Your three RunPod keys stay here, protected, and show only as a fingerprint. Calletec never receives them.";

    /// <summary>The account, named before the key that belongs to it.</summary>
    public const string YourAccount = "Your RunPod account";

    /// <summary>The account chip is the money chip, so its own line says what pays.</summary>
    public const string YourAccountLine = "Your credit pays";

    /// <summary>What "Your RunPod account" means, opened from the chip.</summary>
    public const string YourAccountTip =
        "Calletec works in an account you own, and never hosts or resells compute. The credit on it pays for the card.";

    /// <summary>Where the compute is.</summary>
    public const string RentedCard = "A rented card";

    /// <summary>The rented card chip's own line: it is billed while it works.</summary>
    public const string RentedCardLine = "Billed while it works";

    /// <summary>What "A rented card" means, opened from the chip.</summary>
    public const string RentedCardTip =
        "A graphics card RunPod rents out, 32 GB or more. It is billed from your credit while it trains or renders.";

    /// <summary>The heading above the bullets on the Account step.</summary>
    public const string FirstAtRunPod = "First, at RunPod";

    /// <summary>A bullet's heading: the account itself (a RunPod login, not an API key).</summary>
    public const string AnAccount = "An account";
    /// <summary>The account bullet's own line.</summary>
    public const string AnAccountLine = "Made at RunPod, in your name";
    /// <summary>The link that opens runpod.io in the browser.</summary>
    public const string OpenRunPod = "Open RunPod";

    /// <summary>A bullet's heading: credit to pay for the card.</summary>
    public const string SomeCredit = "Some credit";
    /// <summary>The credit bullet's own line.</summary>
    public const string SomeCreditLine = "Billed only while a card works";
    /// <summary>The link that opens RunPod's billing settings in the browser.</summary>
    public const string OpenBilling = "Open billing";

    /// <summary>The blunt heading above the Keys step's where chips.</summary>
    public const string KeysStayHere = "Keys stay on this computer";

    /// <summary>A where chip's own heading, on "This computer" and in the dialog.</summary>
    public const string KeysStayHereTipHeading = "On this computer";
    /// <summary>The dialog's WHERE facts, first. The key never travels anywhere Calletec can reach.</summary>
    public const string KeysStayHereTip =
        "Each key is protected here and shown only as a fingerprint. Calletec never receives them.";
    /// <summary>The dialog's quieter last line: removing a key here leaves it live at RunPod.</summary>
    public const string KeysStayHereTipQuiet =
        "Removing one here does not revoke it at RunPod.";

    /// <summary>The place a step names when it points at RunPod's key dialog.</summary>
    public const string InRunPodsKeyDialog = "In RunPod's key dialog";
    /// <summary>The permissions setting in RunPod's key dialog.</summary>
    public const string Permissions = "Permissions";
    /// <summary>The account key: every permission.</summary>
    public const string All = "All";
    /// <summary>The run key: Restricted.</summary>
    public const string Restricted = "Restricted";
    /// <summary>The plane the run key may write to.</summary>
    public const string DataPlane = "api.runpod.ai";
    /// <summary>Every other RunPod API, named once.</summary>
    public const string OtherPlanes = "every other RunPod API";
    /// <summary>The access the run key is given on the data plane.</summary>
    public const string ReadAndWrite = "Read and Write";
    /// <summary>The setting that keeps a plane closed.</summary>
    public const string NoneSetting = "None";

    /// <summary>The run key's one phrase, wherever it is centred: the plane it may write to, and what to set it to.</summary>
    public const string DataPlaneReadAndWrite = DataPlane + ": " + ReadAndWrite;

    /// <summary>Why the account chip reads sensitive: the account key has the whole account's reach.</summary>
    public const string AccountKeyChipTip =
        "Calletec makes the two endpoints with it, and reads your credit.";

    /// <summary>Why the run chip needs write access.</summary>
    public const string RunKeyChipTip =
        "Read Only cannot submit work.";

    /// <summary>What the S3 column holds: an access key and a secret together.</summary>
    public const string S3PairTip =
        "Two values RunPod makes together: an access key and a secret.";

    /// <summary>Step two's "Account" cell when the account key is in, named the way the account column names its own read.</summary>
    public const string AccountRead = "Account read";
    /// <summary>Step two's pending account cell.</summary>
    public const string AccountReading = "Reading the account";
    /// <summary>Step two's account cell when the key is in but the balance was not read on the last attempt.</summary>
    public const string AccountNotRead = "Account not read";
    /// <summary>The endpoint cell once both were made, or once both are recognised on a later check.</summary>
    public const string EndpointsReady = "Two endpoints ready";
    /// <summary>The endpoint cell while Calletec is making or checking them.</summary>
    public const string EndpointsChecking = "Checking the endpoints";
    /// <summary>The endpoint cell when one of the two could not be made or found.</summary>
    public const string EndpointsNotReady = "Endpoints not ready";
    /// <summary>The run key cell once RunPod let the write through.</summary>
    public const string RunKeyCanSubmit = "The run key can submit work";
    /// <summary>The run key cell's own pending mark.</summary>
    public const string RunKeyTrying = "Trying the run key";
    /// <summary>The run key cell when a write was refused: a Read Only key, or a wrong one.</summary>
    public const string RunKeyCannotSubmit = "The run key cannot submit work";
    /// <summary>The run key cell before Calletec has anywhere to try it: the endpoint line above is the reason.</summary>
    public const string RunKeyNotTried = "The run key is tried once the endpoints are ready";
    /// <summary>Step two's tooltip on the two Endpoints cells when neither has been read this session.</summary>
    public const string EndpointsNotChecked =
        "The endpoints are made when a rented run needs them";
    /// <summary>Step two's tooltip on the Run key cell before the setup has been checked.</summary>
    public const string RunKeyNotChecked = "The run key is tried when a rented run starts";
    /// <summary>Step three's "S3 key pair" cell when the pair is stored.</summary>
    public const string S3In = "S3 key pair in";
    /// <summary>Step three's "S3 key pair" cell when the pair is not stored.</summary>
    public const string S3Missing = "S3 key pair missing";
    /// <summary>Step three's tooltip on the S3 cell when the pair is missing.</summary>
    public const string S3MissingReason = "Paste it on the Keys step.";
    /// <summary>The banner when the setup could not be checked after all. Shown whatever the reason.</summary>
    public const string CheckCouldNotRun =
        "Calletec could not reach RunPod to check. Check again in a moment.";
    /// <summary>Step three's button label.</summary>
    public const string CheckAgain = "Check again";

    /// <summary>The credit tile's own tooltip heading.</summary>
    public const string CreditTipHeading = "Credit at RunPod";
    /// <summary>The credit tile's tooltip.</summary>
    public const string CreditTip =
        "Read from your account a moment ago. A rented run is billed from it while the card works.";

    /// <summary>The endpoints tile's own tooltip heading.</summary>
    public const string EndpointsTipHeading = "Two endpoints";
    /// <summary>Why zero workers is harmless: nothing runs and nothing is billed.</summary>
    public const string EndpointsTip =
        "Made at zero workers. An endpoint at zero workers runs nothing and is billed nothing.";

    /// <summary>The run-key tile's own tooltip heading.</summary>
    public const string RunKeyTipHeading = "The run key";
    /// <summary>What an accepted write proves, and why a Read Only key is caught here.</summary>
    public const string RunKeyTip =
        "Tried on both endpoints with a write that spends nothing, and RunPod let it through. A Read Only key is caught here, not at a paid run.";

    /// <summary>The S3 tile's own tooltip heading.</summary>
    public const string S3TipHeading = "S3 key pair";

    /// <summary>The Keys step's RunPod keys chip: "n of 3 in", held between zero and three.</summary>
    public static string KeysIn(int held) => Math.Clamp(held, 0, 3)
        .ToString(CultureInfo.InvariantCulture)
        + " of 3 in";

    /// <summary>
    ///     One step pad's accessible name: "Account, step 1 of 3, Ready. To check" and so on,
    ///     so the whole step trail reads as one list of choices.
    /// </summary>
    public static string StepSpoken(string title, int number, string state) =>
        title + ", step " + number.ToString(CultureInfo.InvariantCulture) + " of 3, " + state;

    /// <summary>
    ///     The words the margin is told in, once, so the tile and the chip read identically.
    /// </summary>
    /// <remarks>
    ///     Words, not a symbol, so a screen reader reads them as words.
    /// </remarks>
    public static string MarginWords => "half as much again";

    /// <summary>The credit tile's margin note.</summary>
    public static string CreditTileMargin =>
        "Calletec asks for " + MarginWords + " before a run starts, in case it runs long.";

    /// <summary>The money chip's credit label beside the key's glyph: "$13.40 credit".</summary>
    public static string CreditBesideTheKey(string balance) => balance + " credit";

    /// <summary>
    ///     Why the credit chip names no balance: no account key to read it with, a refusal in
    ///     RunPod's words, or the read never answering. Empty otherwise.
    /// </summary>
    public static string CreditUnreadReason(RunPodCreditReading reading)
    {
        // A null reading throws here, before its State is read, so the switch below never sees
        // null.
        ArgumentNullException.ThrowIfNull(reading);
        // NotRead and Read both fall to the discard arm and give an empty string, so a caller can
        // treat empty as "nothing to explain". A refusal with no usable words gets the general
        // sentence. Otherwise the words go in parentheses; for example, TheirWords "Unauthorized."
        // becomes "RunPod refused the credit read (Unauthorized)." The whitespace test is repeated
        // here because the record's public constructor accepts any words, not only the trimmed or
        // null value that the Refused factory passes.
        return reading.State switch
        {
            RunPodCreditState.NoAccountKey => "Reading the account needs the account key.",
            RunPodCreditState.Refused =>
                string.IsNullOrWhiteSpace(reading.TheirWords)
                    ? "RunPod refused the credit read."
                    : "RunPod refused the credit read (" + TheirWords() + ").",
            RunPodCreditState.Unreachable => "Calletec could not reach RunPod to read your credit.",
            _ => string.Empty,
        };

        // The null-forgiving mark holds because this is called only in the branch where TheirWords
        // is neither null nor whitespace. TrimEnd removes every trailing period, so "Bad key..."
        // becomes "Bad key", and the sentence's own closing period is not doubled.
        string TheirWords() => reading.TheirWords!.Trim().TrimEnd('.');
    }
}
