/*
 * Holds the user-facing text for the install screen's email tick, the Settings email block and the
 * model download notice, so these three places share one wording. Several strings pair with
 * answers from EmailNotifications: an address mismatch, a check that could not be made, a missing
 * sign-in, and the ways a send can fail. GoesTo is the only logic here; it names a masked address
 * when one is given and otherwise words the sentence without one.
 */
namespace DradeDor.Notifications;

/// <summary>
/// The words the email prompt, the Settings block, and the model notice share. One home, so an
/// edit to the ask does not leave the other two quoting the old one.
/// </summary>
public static class EmailNotificationsCopy
{
    /// <summary>The install screen's tick in onboarding setup options.</summary>
    public const string InstallTick = "Email me when Calletec is ready";

    /// <summary>Heading for setup options (install screen).</summary>
    public const string Heading = "Notifications";

    /// <summary>The turn-on switch of the Settings block.</summary>
    public const string SettingsSwitch = "Email me when work finishes";

    /// <summary>The Settings block's caption.</summary>
    public const string SettingsCaption =
        "Calletec can email you when setup finishes or stops, when the model downloads finish, and "
        + "when a training finishes or stops. Email needs a free Calletec Cloud sign‑in, and goes only "
        + "to the address you sign in with.";

    /// <summary>Choice 1 in the settings block.</summary>
    public const string SetupMail = "Setup finishes or stops";

    /// <summary>Choice 2 in the settings block.</summary>
    public const string ModelsMail = "Model downloads finish";

    /// <summary>Choice 3 in the settings block (training finishes or stops).</summary>
    public const string TrainingMail = "Training finishes or stops";

    /// <summary>Shown when the switch is turned on but nobody is signed in to Calletec Cloud.</summary>
    public const string SignInFirst =
        "Sign in to Calletec Cloud to get email. The address you sign in with is the one Calletec emails.";

    /// <summary>The Settings action that opens the sign-in.</summary>
    public const string SignIn = "Sign in";

    /// <summary>The Settings action that dismisses a half-finished turn-on.</summary>
    public const string CancelSignIn = "Cancel";

    /// <summary>The line above the address box, when a sign-in gave none.</summary>
    public const string TypeTheAddress =
        "Type the address you sign in to Calletec Cloud with. Calletec keeps it on this computer.";

    /// <summary>The label of the address box.</summary>
    public const string AddressLabel = "Email address";

    /// <summary>
    /// Label for confirming the typed address, after which turning on checks it with the cloud.
    /// </summary>
    public const string UseAddress = "Use this address";

    /// <summary>
    /// For a turn-on whose check came back AddressMismatch; nothing is stored.
    /// </summary>
    public const string AddressMismatch = "That is not the address you sign in to Calletec Cloud with.";

    /// <summary>
    /// For a turn-on check that ended in none of the known answers, such as an unreachable cloud.
    /// </summary>
    public const string CouldNotCheck = "Calletec Cloud could not check the address. Try again in a moment.";

    /// <summary>
    /// Forgetting clears the stored address and turns mail off as well.
    /// </summary>
    public const string ForgetAddress = "Forget the address";

    /// <summary>The model download notice's closing line while email is on.</summary>
    public const string ModelsCaption = "Calletec will email you when these are in.";

    // Shown after a send that did not go.
    public const string MailNotSetUp = "Calletec Cloud cannot send email yet, so the last email did not go.";

    /// <summary>
    /// One of the texts shown after a send that did not go.
    /// </summary>
    public const string MailLimited = "Calletec sent the most email it sends in a day. The next one goes tomorrow.";

    /// <summary>
    /// Fits the at-most-once rule: a failed event is not resent, and only a later event gets a new
    /// attempt.
    /// </summary>
    public const string MailFailed = "The last email did not go. Calletec will try with the next one.";

    /// <summary>
    /// Shown when the last email did not go because the address stored here is not the one this
    /// Calletec Cloud sign-in is for.
    /// </summary>
    public const string MailAddressMismatch =
        "The last email did not go. The address on this computer is not the one you sign in to "
        + "Calletec Cloud with.";

    /// <summary>Shown when the sign-in is gone: there is no one left to email.</summary>
    public const string MailSignedOut =
        "The last email did not go. Sign in to Calletec Cloud again to get email.";

    // ── what the person is asked about, named ───────────────────────────────────────────────

    /// <summary>
    /// The address the confirm and the box name, if the sign-in gave one. When it did not, the
    /// words say so rather than inventing one.
    /// </summary>
    public static string GoesTo(string? maskedAddress) =>
        string.IsNullOrWhiteSpace(maskedAddress)
            ? "Calletec will email the address you sign in to Calletec Cloud with."
            : $"Calletec will email {maskedAddress}.";
}
