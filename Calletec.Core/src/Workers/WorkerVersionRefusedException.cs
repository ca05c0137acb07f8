/*
 * Exception thrown when a job is refused because a worker behind the endpoint could take it. The
 * decision-based constructor copies the reason, message and both versions from a
 * WorkerCompatibilityDecision. The message-only constructors fix the reason to
 * StaleWorkerCannotServe and leave both versions null.
 */
using System;

namespace Calletec.Core.Workers;

/// <summary>
/// A job could have been taken by a worker running an older configuration, and the endpoint will not
/// let it be.
/// </summary>
public sealed class WorkerVersionRefusedException : Exception
{
    public WorkerVersionRefusedException()
        : this("A worker running an older configuration could take this job, and it cannot serve it.")
    {
    }

    public WorkerVersionRefusedException(string message)
        : base(message)
    {
        Reason = WorkerCompatibilityRefusalReason.StaleWorkerCannotServe;
    }

    public WorkerVersionRefusedException(string message, Exception innerException)
        : base(message, innerException)
    {
        Reason = WorkerCompatibilityRefusalReason.StaleWorkerCannotServe;
    }

    /// <summary>
    /// A null decision throws ArgumentNullException inside MessageOf, before the base constructor
    /// runs.
    /// </summary>
    public WorkerVersionRefusedException(WorkerCompatibilityDecision decision)
        : base(MessageOf(decision))
    {
        Reason = decision.Reason;
        EndpointVersion = decision.EndpointVersion;
        WorkerVersion = decision.WorkerVersion;
    }

    public WorkerCompatibilityRefusalReason Reason { get; }

    public int? EndpointVersion { get; }

    public int? WorkerVersion { get; }

    private static string MessageOf(WorkerCompatibilityDecision decision)
    {
        ArgumentNullException.ThrowIfNull(decision);
        return decision.Message;
    }
}
