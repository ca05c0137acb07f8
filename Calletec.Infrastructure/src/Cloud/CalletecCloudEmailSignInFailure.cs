/*
 * Lists why a request for an emailed sign-in link failed, from no network answer through refusal
 * and rate limits to an unusable service address.
 */
using Calletec.Core.Cloud;

namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// Why an emailed sign-in link could not be sent to the owner's address.
/// </summary>
public enum CalletecCloudEmailSignInFailure
{
    /// <summary>No answer at all: the service's address is wrong, the host is down, or there is no network.</summary>
    Unreachable,

    /// <summary>Reachable, but does not offer this sign-in path.</summary>
    NotOffered,

    /// <summary>The address was refused.</summary>
    EmailRefused,

    /// <summary>A link was sent moments ago; the first one still works.</summary>
    SentMomentsAgo,

    /// <summary>Too many requests today.</summary>
    DailyLimit,

    /// <summary>The mail was not sent.</summary>
    MailNotSent,

    /// <summary>The service answered with something that could not be read.</summary>
    Refused,
    /// <summary>
    /// Has no description of its own. With implicit numbering it takes the value 7, after Refused
    /// at 6.
    /// </summary>
    Expired,

    /// <summary>The service's address is not one this copy will send to.</summary>
    NotUsable,
}
