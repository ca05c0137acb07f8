/*
 * Carries a refusal kind and maps it to one of two fixed sentences, so the refusal kind, not any
 * message text, picks what the person reads.
 */
namespace Calletec.Core.Cloud;

/// <summary>
/// The plane refused a Cloud start. Calletec decides what to say and what to do, from the
/// <see cref="Refusal"/> alone: an English phrase in the body is never read to make that call.
/// </summary>
public sealed class CalletecCloudStartRefusedException : Exception
{
    public const string AccountOwesCreditsSentence =
        "Calletec Cloud did not start this, because your account owes credits after a refund. Buy credits on Cloud GPU to clear it, then try again.";

    public const string UpdateCalletecSentence =
        "Calletec Cloud needs a newer Calletec to start this. Update Calletec, then try again. No credits were spent.";

    public CalletecCloudStartRefusedException() : this(CalletecCloudStartRefusal.AccountOwesCredits)
    {
    }

    /// <summary>
    /// A custom message is kept as Message but Refusal defaults to AccountOwesCredits, so Sentence
    /// then reads the owes-credits text, not this message.
    /// </summary>
    public CalletecCloudStartRefusedException(string message) : base(message)
    {
        Refusal = CalletecCloudStartRefusal.AccountOwesCredits;
    }

    public CalletecCloudStartRefusedException(string message, Exception innerException) : base(message, innerException)
    {
        Refusal = CalletecCloudStartRefusal.AccountOwesCredits;
    }

    public CalletecCloudStartRefusedException(CalletecCloudStartRefusal refusal) : base(SentenceFor(refusal))
    {
        Refusal = refusal;
    }

    public CalletecCloudStartRefusal Refusal { get; }

    /// <summary>
    /// Set by the caller as given; unlike the failed-start exception, nothing here passes it
    /// through SafeReference.
    /// </summary>
    public string? ReferenceId { get; init; }

    public string Sentence => SentenceFor(Refusal);

    /// <summary>
    /// Only UpdateCalletec gets the update sentence; every other refusal value, including any not
    /// named here, falls back to the owes-credits one.
    /// </summary>
    public static string SentenceFor(CalletecCloudStartRefusal refusal) => refusal == CalletecCloudStartRefusal.UpdateCalletec
        ? UpdateCalletecSentence
        : AccountOwesCreditsSentence;
}
