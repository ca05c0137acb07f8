/*
 * Immutable record of one sign-in that is waiting for its email link. It pairs the user-visible
 * matching code, account and expiry with the internal poll interval, handle and install id used to
 * keep polling. Only the internal constructor can set the handle and install id; the public one
 * supplies fixed values for them and a five-second interval. ToString returns only the type name,
 * so formatting the object never prints the code, account, handle or install id.
 */
namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// What Settings shows while a sign-in is waiting for its email click — the explicit
/// user-visible "Still signing in…" state, so the UI never reads
/// <see cref="System.Threading.Tasks.Task"/> state to decide what to present.
/// </summary>
/// <remarks>
/// The matching code is the human check, and it is all the app shows: the handle
/// and the install are never displayed.
/// </remarks>
public sealed class CalletecCloudPendingSignIn
{
    /// <summary>The user-visible state (wording and styling are the host's job).</summary>
    public CalletecCloudPendingSignIn(string matchingCode, string account, DateTimeOffset expiresAt)
        : this(matchingCode, account, expiresAt, TimeSpan.FromSeconds(5), string.Empty, string.Empty)
    {
    }

    /// <param name="matchingCode">The shared human check — the one string Settings can show.</param>
    /// <param name="account">The email the link was sent to, or null.</param>
    /// <param name="expiresAt">When the link itself stops working.</param>
    /// <param name="interval">How long to wait between polls.</param>
    /// <param name="handle">The opaque handle only <em>this</em> app holds; never shown anywhere.</param>
    /// <param name="installId">The install the exchange belongs to; never shown anywhere.</param>
    internal CalletecCloudPendingSignIn(
        string matchingCode, string? account, DateTimeOffset expiresAt,
        TimeSpan interval, string handle, string installId)
    {
        // Only the matching code is checked; account may be null, and interval, handle and install
        // id are stored as given.
        ArgumentException.ThrowIfNullOrWhiteSpace(matchingCode);

        MatchingCode = matchingCode;
        Account = account;
        ExpiresAt = expiresAt;
        Interval = interval;
        Handle = handle;
        InstallId = installId;
    }

    /// <summary>The human check. Show this.</summary>
    public string MatchingCode { get; }

    /// <summary>The email, or null.</summary>
    public string? Account { get; }

    /// <summary>When it stops being worth waiting.</summary>
    public DateTimeOffset ExpiresAt { get; }

    /// <summary>The poll cadence.</summary>
    internal TimeSpan Interval { get; }

    /// <summary>The opaque handle. Never shown.</summary>
    internal string Handle { get; }

    /// <summary>The install the exchange belongs to. Never shown.</summary>
    internal string InstallId { get; }

    /// <inheritdoc />
    public override string ToString() => nameof(CalletecCloudPendingSignIn);
}
