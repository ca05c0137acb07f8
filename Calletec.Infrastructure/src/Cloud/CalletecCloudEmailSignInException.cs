/*
 * Exception for an email sign-in refusal that pairs a CalletecCloudEmailSignInFailure value with a
 * log line, and that log line also becomes the exception's Message. Callers can branch on Failure
 * instead of parsing text.
 */
namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// The refusals of an email sign-in that carry a <b>user-visible</b> outcome.
/// </summary>
/// <remarks>
/// <see cref="Failure"/> says which refusal this is, so a mapping from it can be
/// tested without standing a wait up. <see cref="LogLine"/> is the line for the
/// run log, also used as the message.
/// </remarks>
public sealed class CalletecCloudEmailSignInException : InvalidOperationException
{
    /// <summary>The refusal as a value, so a mapping from it is provable without standing a wait up.</summary>
    public CalletecCloudEmailSignInException(CalletecCloudEmailSignInFailure failure, string logLine)
        : base(logLine)
    {
        // This check runs after the base constructor has already taken the message, but a null or
        // blank line still throws ArgumentException, so no instance is returned.
        ArgumentException.ThrowIfNullOrWhiteSpace(logLine);

        Failure = failure;
        LogLine = logLine;
    }

    /// <summary>Which refusal this is.</summary>
    public CalletecCloudEmailSignInFailure Failure { get; }

    /// <summary>
    /// The line for the run log — never a token fragment, a handle or a secret,
    /// because the caller writes it into a log that is never a secret store.
    /// </summary>
    public string LogLine { get; }
}
