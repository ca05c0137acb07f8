/*
 * Models the outcome of an activation attempt as an immutable record, built through factory
 * methods that fix the success flag, reason and message for each case.
 */
using System.Diagnostics.CodeAnalysis;

namespace Calletec.Infrastructure.Licensing;

/// <summary>
/// What an activation attempt reports: whether it succeeded (<see cref="Succeeded"/>), why it did not
/// (<see cref="Reason"/>), the text to show the user (<see cref="Message"/>), and, when there is one,
/// the activated certificate's text (<see cref="Certificate"/>).
/// </summary>
public sealed record ActivationResult(bool Succeeded, ActivationFailureReason Reason, string Message, [StringSyntax(StringSyntaxAttribute.Json)] string Certificate)
{
    /// <summary>
    /// Activated on this machine; <paramref name="certificate"/> is the activated certificate's text.
    /// </summary>
    public static ActivationResult Activated([StringSyntax(StringSyntaxAttribute.Json)] string certificate)
        => new(true, ActivationFailureReason.None, "Activated on this machine.", certificate);

    /// <summary>
    /// Succeeded without a certificate to keep; <paramref name="message"/> is shown to the user.
    /// </summary>
    public static ActivationResult Ok(string message) => new(true, ActivationFailureReason.None, message, null!);

    /// <summary>
    /// Failure always carries false and the caller's reason; like Ok, it leaves Certificate null,
    /// so only results from Activated hold certificate text.
    /// </summary>
    public static ActivationResult Failed(ActivationFailureReason reason, string message) => new(false, reason, message, null!);
}
