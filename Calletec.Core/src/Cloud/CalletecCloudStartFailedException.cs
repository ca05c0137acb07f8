/*
 * Raised when a start fails; every constructor either sets Reason to unknown or runs its words
 * through CalletecCloudStartFailure, so Reason is always a short token or unknown and ReferenceId
 * a well-formed reference or null.
 */
using System.Security.Cryptography;

namespace Calletec.Core.Cloud;

/// <summary>The plane refused a job without saying why. Said as it is: the start did not happen.</summary>
public sealed class CalletecCloudStartFailedException : Exception
{
    public CalletecCloudStartFailedException() : this("unknown", referenceId: null)
    {
    }

    /// <summary>
    /// The message is taken as a reason, so text such as "Out of GPUs" fails the token check and
    /// becomes unknown.
    /// </summary>
    public CalletecCloudStartFailedException(string message) : this(message, referenceId: null)
    {
    }

    /// <summary>
    /// Keeps the given message as is, unlike the other constructors.
    /// </summary>
    public CalletecCloudStartFailedException(string message, Exception innerException) : base(message, innerException)
    {
        Reason = "unknown";
    }

    public CalletecCloudStartFailedException(string reason, string? referenceId)
        : base($"The plane did not start this job ({CalletecCloudStartFailure.SafeReason(reason)}).")
    {
        Reason = CalletecCloudStartFailure.SafeReason(reason);
        ReferenceId = CalletecCloudStartFailure.SafeReference(referenceId);
    }

    /// <summary>One of <see cref="CalletecCloudStartFailure"/>'s words. A person in a panel may read it.</summary>
    public string Reason { get; }

    /// <summary>What a person quotes to support. Never a reason, never cost.</summary>
    public string? ReferenceId { get; }
}
