/*
 * Holds the fixed wording and the sentence builders for the consent screens: the likeness list,
 * the photograph age check, the training agreement, pictured and voice consent, withdrawal, and
 * where uploaded photographs are kept. Most members are constants, and the methods fill counts,
 * file names and likeness names into sentences, formatting numbers with the invariant culture. The
 * agreement members pair each training setup with a wording and a version string, and
 * AgreementCovers decides whether an accepted version still holds. The region lines depend on the
 * setup and, for cloud setups, on the account's country through UsesUsStore.
 */
using System.Globalization;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Consent;

namespace DradeDor.Sections.Consent;

/// <summary>
/// The words the consent screens say.
/// </summary>
/// <remarks>
/// Each agreement wording has a version of its own; an accepted version covers only the wording it
/// was given for.
/// </remarks>
public static class ConsentCopy
{
    public const string PageTitle = "Likenesses and consents";

    public const string ColumnModel = "Likeness";

    /// <summary>
    /// The person the photographs picture.
    /// </summary>
    public const string ColumnPerson = "Person pictured";

    public const string ColumnConsent = "Consent";

    /// <summary>
    /// Where this likeness was trained.
    /// </summary>
    public const string ColumnTrained = "Trained";

    public const string Empty = "No likeness has been trained yet.";

    public const string Pending = "Each likeness will be listed here with the person pictured, their consent, and where it was trained.";

    public const string ConsentGiven = "Consent given";

    public const string ConsentWithdrawn = "Consent withdrawn";

    public const string ConsentNotRecorded = "Consent not recorded";

    public const string TrainedOnThisComputer = "This computer";

    public const string TrainedInCloud = "Calletec Cloud";

    public const string AgeCheckWarning = "Every photograph will be age-checked to comply with local laws.";

    /// <summary>
    /// Why offering the cloud is refused while the age check cannot run.
    /// </summary>
    public const string CloudAgeCheckRefusal =
        "Training in the cloud needs every photograph age-checked on this computer first. Choose This computer under Where it trains to train here.";

    public const string AgeQuestionHeading = "Confirm the person pictured is over 18";

    public const string AgeRefusedHeadingOne = "Remove this photograph to start training";

    public const string AgeRefusedHeadingMany = "Remove these photographs to start training";

    /// <summary>
    /// The singular counterpart of AgeQuestionBodyMany. Both end with the same choice of ticking
    /// the box or removing the photograph.
    /// </summary>
    public const string AgeQuestionBodyOne =
        "Calletec could not tell from this photograph that the person pictured is over 18. " +
        "Tick the box only if you know they are, or remove the photograph from this set.";

    /// <summary>
    /// The wording the person ticks.
    /// </summary>
    public const string AgeConfirmBox = "The person pictured is over 18";

    /// <summary>
    /// The reasons a photograph is held back by the age check. AgeReasonRefused goes with the
    /// refused headings and lines, which ask for removal rather than a tick.
    /// </summary>
    public const string AgeReasonNearTheLine = "Calletec reads the person pictured as too close to 18 to be sure.";

    public const string AgeReasonMoreThanOneFace = "More than one face is in this photograph.";

    public const string AgeReasonNoClearFace = "No face here is clear enough to read an age from.";

    public const string AgeReasonUnreadable = "Calletec could not open this photograph to check it.";

    public const string AgeReasonRefused = "This photograph may show someone under 18, so Calletec will not train on it.";

    public const string AgeChecking = "Checking the age of the person pictured in each photograph.";

    public const string AgeRemoveHeading = "Remove this photograph from this set?";

    /// <summary>
    /// Button labels for the removal prompt whose heading is AgeRemoveHeading and whose body comes
    /// from AgeRemoveBody.
    /// </summary>
    public const string AgeRemoveGoOn = "Remove it";

    public const string AgeRemoveKeep = "Keep it";

    public const string AgeStopChecking = "Stop checking";

    public const string AgeCheckStopped = "Age check stopped. Training did not start.";

    public const string AgeAttestHeading = "If the person pictured is an adult";

    /// <summary>
    /// The text of AgeConfirmBox wrapped in curly quotes, used inside the plural sentences below.
    /// The single-photograph sentence in AgeAwaitingLine writes the same quoted label out directly.
    /// </summary>
    private const string QuotedConfirmBox = "“The person pictured is over 18”";

    public const string ConsentTitle = "Consent of the person pictured";

    public const string PhotographsStayHere = "Your photographs stay on this computer.";

    public const string LocalAgreementWording =
        "I agree to the Calletec Terms and Conditions and Usage Policy. I am responsible for everything I do, generate and share with Calletec, and I accept all liability for it. I confirm who I am, and that I am the person pictured or have their consent. I confirm that I and the person pictured are over 18. I understand that these photographs stay on this computer.";

    /// <summary>
    /// AgreementVersionFor pairs this version with LocalAgreementWording. AgreementCovers compares
    /// versions ordinally, so an accepted version matches this exact string and never the wording
    /// itself.
    /// </summary>
    public const string LocalAgreementVersion = "2026-11-10-local";

    public const string ConsentBox =
        "I am the person in these photographs, or I have their permission to agree for them. They are over 18, and they agree that Calletec may train a likeness from these photographs and use it to make pictures. Consent can be withdrawn at any time, and the likeness then stops being used.";

    /// <summary>
    /// The voice counterpart of ConsentBox, and the text AddVoiceViewModel.BoxText returns for the
    /// box under the voice agreement.
    /// </summary>
    public const string VoiceConsentBox =
        "This is my own voice, or I have the person's permission to agree for them. They are over 18, and they agree that Calletec may copy their voice and use it to speak words I type. Consent can be withdrawn at any time, and the voice then stops being used.";

    public const string CoversVoice = "Covers voice";

    public const string ChangeConsent = "Change";

    public const string ChangeConsentName = "Change the agreement or the consent";

    public const string PicturedConsentRefusal =
        "Tick the consent box for the person pictured on the Choose step before these photographs are uploaded.";

    public const string RecordConsentOnChoose = "Give consent on Choose";

    public const string WithdrawConsent = "Withdraw consent";

    public const string WithdrawKeep = "Keep consent";

    /// <summary>
    /// Reports that nothing changed after a failed withdrawal, unlike WithdrawVoiceKept, which
    /// reports the consent as withdrawn with only the voice clips left behind.
    /// </summary>
    public const string WithdrawNotSaved =
        "Consent was not withdrawn. Calletec could not save the withdrawal on this computer. Allow it to write to its data folder, then try again.";

    public const string ConsentNotTakenBackLine =
        "The change was not saved, so consent still stands. Calletec could not write its record on this computer.";

    /// <summary>
    /// Converts the instant to this machine's local time and formats it with the current culture,
    /// so the month abbreviation follows the user's language. The quoted 'at' is printed literally.
    /// </summary>
    public static string ConsentStamp(DateTimeOffset utc) =>
        utc.ToLocalTime().ToString("d MMM yyyy 'at' HH:mm", CultureInfo.CurrentCulture);

    /// <summary>
    /// string.Create with the invariant culture formats the count the same way whatever the user's
    /// culture.
    /// </summary>
    public static string AgeQuestionBodyMany(int count) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"Calletec could not tell from these {count} photographs that the person pictured is over 18. " +
            $"Tick each box only if you know they are, or remove the photograph from this set.");

    public static string AgeRemoveBody(string fileName) =>
        $"This takes {fileName} out of this set. Its file is not touched, and choosing its folder again brings it back.";

    public static string AgeConfirmBoxName(string fileName) => $"The person pictured in {fileName} is over 18";

    public static string AgeRemoveName(string fileName) => $"Remove {fileName} from this set";

    /// <summary>
    /// For example, done 3 and total 10 gives "Checking the age of the person pictured: 3 of 10
    /// photographs."
    /// </summary>
    public static string AgeCheckingProgress(int done, int total) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"Checking the age of the person pictured: {done} of {total} photographs.");

    /// <summary>
    /// The age question on its own, for the photographs still waiting for their box to be ticked.
    /// </summary>
    public static string AgeAwaitingLine(int count)
    {
        // Only a count of exactly 1 gets the fixed singular sentence, and every other count, zero
        // included, uses the plural form with the quoted label.
        return count == 1
            ? "To start training, tick “The person pictured is over 18” or remove the photograph."
            : string.Create(
                CultureInfo.InvariantCulture,
                $"To start training, tick {QuotedConfirmBox} on each of the {count} photographs, or remove it.");
    }

    public static string AgeRefusedLine(int count)
    {
        // Only 1 is singular. A count of 3 reads "Remove 3 photographs that may show someone under
        // 18 to start training."
        return count == 1
            ? "Remove 1 photograph that may show someone under 18 to start training."
            : string.Create(
                CultureInfo.InvariantCulture,
                $"Remove {count} photographs that may show someone under 18 to start training.");
    }

    /// <summary>
    /// Both at once, so the list says what to do about every photograph in it: the refused ones need
    /// removing, and the unknown ones need ticking.
    /// </summary>
    public static string AgeRefusedAndAwaitingLine(int refused, int awaiting)
    {
        // Each count picks its own plural. Refused 2 and awaiting 1 gives "remove 2 photographs
        // that may show someone under 18, then tick “The person pictured is over 18” on the other
        // one", and refused 1 with awaiting 3 gives "remove 1 photograph … on each of the other
        // 3".
        return string.Create(
            CultureInfo.InvariantCulture,
            $"To start training, remove {refused} {(refused == 1 ? "photograph" : "photographs")} that may show someone under 18, then tick {QuotedConfirmBox} {(awaiting == 1 ? "on the other one" : $"on each of the other {awaiting}")}, or remove it.");
    }

    /// <summary>
    /// Whether this setup trains in the cloud and so uses the cloud agreement.
    /// </summary>
    public static bool UsesCloudWording(CalletecTrainingSetupMode setup) =>
        setup is CalletecTrainingSetupMode.CloudOnly or CalletecTrainingSetupMode.Both;

    /// <summary>
    /// Hybrid setups get the cloud wording too, because UsesCloudWording counts them as cloud. The
    /// two wordings differ only in their last sentence, which is about photographs staying here or
    /// about run costs.
    /// </summary>
    public static string AgreementWordingFor(CalletecTrainingSetupMode setup) =>
        UsesCloudWording(setup)
            ? "I agree to the Calletec Terms and Conditions and Usage Policy. I am responsible for everything I do, generate and share with Calletec, and I accept all liability for it. I confirm who I am, and that I am the person pictured or have their consent. I confirm that I and the person pictured are over 18. I understand that each cloud run costs credits and that I will see the cost before it starts."
            : LocalAgreementWording;

    /// <summary>
    /// Both branches follow UsesCloudWording, so the wording and the version for the same setup
    /// always come as a pair.
    /// </summary>
    public static string AgreementVersionFor(CalletecTrainingSetupMode setup) =>
        UsesCloudWording(setup) ? "2026-11-10" : LocalAgreementVersion;

    /// <summary>
    /// Whether an accepted version covers a wording's version. The cloud agreement covers the local
    /// one as well.
    /// </summary>
    public static bool AgreementCovers(string acceptedVersion, string wordingVersion) =>
        string.Equals(acceptedVersion, wordingVersion, StringComparison.Ordinal) ||
        (string.Equals(acceptedVersion, "2026-11-10", StringComparison.Ordinal) &&
         string.Equals(wordingVersion, LocalAgreementVersion, StringComparison.Ordinal));

    /// <summary>
    /// What happens to these photographs, for the screen being agreed to.
    /// </summary>
    public static string ConsentRegionLineFor(CalletecTrainingSetupMode setup) =>
        ConsentRegionLineFor(setup, accountCountry: null);

    /// <summary>
    /// <paramref name="accountCountry"/> is the country the person's Calletec account is in, which
    /// decides which remote store keeps the copy.
    /// </summary>
    public static string ConsentRegionLineFor(CalletecTrainingSetupMode setup, string? accountCountry)
    {
        // The local setup never depends on the country, because its photographs stay on this
        // computer.
        if (!UsesCloudWording(setup))
        {
            return PhotographsStayHere;
        }

        // Countries served by the US store get a line that names no region. Every other country,
        // and a null or blank one, gets ConsentRegionLine. The one-argument overload passes null,
        // so for cloud setups it always returns ConsentRegionLine.
        return UsesUsStore(accountCountry)
            ? "Kept while the job runs, and deleted within 24 hours of its end."
            : ConsentRegionLine;
    }

    /// <summary>
    /// Whether the account's country is one the US store serves: the US, Canada and Japan.
    /// </summary>
    public static bool UsesUsStore(string? accountCountry)
    {
        // Trimming and upper-casing make the match ignore case and surrounding spaces, so " japan
        // " becomes "JAPAN". Null becomes empty, which matches nothing below and returns false.
        var country = accountCountry?.Trim().ToUpperInvariant() ?? string.Empty;

        // Japan is matched before the dots are removed.
        if (country is "JP" or "JAPAN")
        {
            return true;
        }

        // Dots are removed so abbreviations written with them match: "u.s.a." becomes "USA" and
        // returns true.
        var normalized = country.Replace(".", string.Empty, StringComparison.Ordinal);

        return normalized is "US" or "USA" or "UNITED STATES" or "UNITED STATES OF AMERICA" or "CA" or "CANADA";
    }

    /// <summary>
    /// Formats the hour and minute in the offset the value already carries, with no conversion to
    /// local time, unlike ConsentStamp; 14:05 at offset zero prints as 14:05.
    /// </summary>
    public static string AgreedAndConsentedSummary(DateTimeOffset at) =>
        $"Terms agreed · Consent recorded, {at.ToString("HH:mm", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Same time format as AgreedAndConsentedSummary, without the part about the terms.
    /// </summary>
    public static string ConsentRecorded(DateTimeOffset at) =>
        $"Consent recorded, {at.ToString("HH:mm", CultureInfo.InvariantCulture)}";

    public static string WithdrawHeading(string modelName) => $"Withdraw consent for {modelName}?";

    /// <summary>
    /// The voice sentence and its trailing space are added only when hasVoice is true, so the body
    /// has three sentences without a voice and four with one.
    /// </summary>
    public static string WithdrawBody(string personPictured, string modelName, bool hasVoice) =>
        $"Calletec will no longer render with {modelName} or upload its photographs. " +
        $"{(hasVoice ? WithdrawDeletesVoice(modelName) + " " : string.Empty)}" +
        $"This cannot be undone. The record that {personPictured} gave consent, and when it was withdrawn, is kept.";

    public static string WithdrawDeletesVoice(string modelName) =>
        $"The voice of {modelName} and the voice clips Calletec keeps for it are deleted from this computer.";

    public static string WithdrawVoiceKept(string modelName) =>
        $"Consent is withdrawn. Calletec could not delete the voice clips it keeps for {modelName}, so they are still on this computer. Calletec tries again the next time it starts. Deleting {modelName} removes them too.";

    /// <summary>
    /// Why consent was not recorded, for each way the store can refuse to save it.
    /// </summary>
    public static string ConsentNotRecordedLine(PicturedConsentNotSavedReason reason, string? filePath) =>
        reason switch
        {
            PicturedConsentNotSavedReason.Unreadable =>
                "Consent was not recorded. Calletec could not read the consent records it already keeps" +
                (string.IsNullOrWhiteSpace(filePath) ? string.Empty : $" in {filePath}") +
                ", so it will not write over them. Move that file somewhere safe, then tick the consent box again.",
            PicturedConsentNotSavedReason.NewerFormat =>
                "Consent was not recorded. A newer version of Calletec wrote the consent records on this computer, so this version will not write over them. Update Calletec, then tick the consent box again.",
            _ =>
                "Consent was not recorded. Calletec could not save it on this computer. Allow it to write to its data folder, then tick the consent box again."
        };

    /// <summary>
    /// A get-only static property set once by its initializer. ConsentRegionLineFor returns it for
    /// cloud setups whose country is not served by the US store.
    /// </summary>
    public static string ConsentRegionLine { get; } =
        "Your photographs are processed in Europe. Kept while the job runs, and deleted within 24 hours of its end.";
}
