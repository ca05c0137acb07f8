/*
 * Names the emails Calletec Cloud can send about a run and the outcomes a send can have. The
 * notifier takes an address and an event, and reports an outcome value instead of throwing. Of the
 * outcomes, only Failed is described as worth trying again.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Calletec.Infrastructure.Cloud;

/// <summary>One email Calletec Cloud may send to the person who started a setup or training run.</summary>
public enum CalletecCloudNotifyEvent
{
    /// <summary>Confirms the address the signed-in account reports.</summary>
    AddressCheck,

    /// <summary>
    /// SetupReady through TrainingStopped follow AddressCheck with implicit values 1 to 5, so
    /// reordering them changes their numbers.
    /// </summary>
    SetupReady,

    SetupStopped,

    ModelsReady,

    TrainingFinished,

    TrainingStopped,
}

/// <summary>What became of one notification to the owner.</summary>
public enum CalletecCloudNotifyOutcome
{
    /// <summary>The account accepted the mail.</summary>
    Sent,

    /// <summary>The address given is not the one the signed-in account reports.</summary>
    AddressMismatch,

    /// <summary>The allowance for sending has run out.</summary>
    Limited,

    /// <summary>Nothing to send, or nowhere to send it to.</summary>
    NotAvailable,

    /// <summary>This build is not signed in, or the sign-in has lapsed.</summary>
    SignedOut,

    /// <summary>This build has no Calletec Cloud address to ask.</summary>
    Unconfigured,

    /// <summary>The request did not succeed; worth trying again later.</summary>
    Failed,
}

/// <summary>
/// Asks Calletec Cloud to email the person who started a run about what has happened to it.
/// The result is reported as an outcome rather than as an exception.
/// </summary>
public interface ICalletecCloudNotifier
{
    Task<CalletecCloudNotifyOutcome> NotifyAsync(
        string email,
        CalletecCloudNotifyEvent notifyEvent,
        CancellationToken cancellationToken = default);
}
