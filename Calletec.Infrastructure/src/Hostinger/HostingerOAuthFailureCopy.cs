namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// Fixed, owner-readable lines for every way a Hostinger connect can fail.
///
/// The shape of the vendor's answer may show here — a status code, the sentence
/// form of an error, that the expected state was missing — because saying *why*
/// is the tool's job. What may never show: a token, a code, a challenge, or any
/// fragment of vendor text that happens to contain one. So each line is decided
/// from parsed structure and never echoes the body. Placeholders are numeric.
/// </summary>
internal static class HostingerOAuthFailureCopy
{
    /// <summary>
    /// The return URL came back without the state value this connect began with
    /// (RFC 6749 §10.12, preserved by Hostinger). The callback is refused and no
    /// request is made with the code.
    /// </summary>
    internal const string StateMismatch =
        "Hostinger did not return the expected state. Connect was not completed.";

    /// <summary>Dynamic client registration was refused; {0} is the status code.</summary>
    internal const string RegistrationFailed =
        "Hostinger refused client registration ({0}). Connect was not completed.";

    /// <summary>Registration answered, but without fields NZ can use.</summary>
    internal const string RegistrationMalformed =
        "Hostinger returned an unexpected registration response. Connect was not completed.";

    /// <summary>Code exchange was refused; {0} is the status code.</summary>
    internal const string ExchangeFailed =
        "Hostinger refused the token exchange ({0}). Connect was not completed.";

    /// <summary>Code exchange answered, but without an access token NZ can use.</summary>
    internal const string ExchangeMalformed =
        "Hostinger returned an unexpected token response. Connect was not completed.";

    /// <summary>The browser could not be reached, or nothing came back on the loopback listener.</summary>
    internal const string BrowserFailed =
        "The Hostinger sign-in window did not complete. Connect was not completed.";
}
