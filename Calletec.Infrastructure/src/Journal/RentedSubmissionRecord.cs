/*
 * Reads a journal submission entry as a paid remote submission, but only when RemoteRunRecord
 * recognises it as one, taking over its id, kind, endpoint, timestamp and parameters. RemoteId is
 * null when there are no parameters or no remoteJobId key.
 */
using System.Diagnostics.CodeAnalysis;
using Calletec;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod;

namespace Calletec.Infrastructure.Journal;

/// <summary>
/// What a journal submission entry says about a submission that cost money: the id minted here,
/// the kind, the endpoint, when it was submitted, and the parameters, among them the remote id
/// handed back by RunPod. Read off the stored entry.
/// </summary>
public sealed record RentedSubmissionRecord(
    JobId Id,
    string Kind,
    string EndpointId,
    DateTimeOffset SubmittedUtc,
    IReadOnlyDictionary<string, string>? Parameters)
{
    /// <summary>
    /// The id RunPod minted for the job, which a cancel has to be addressed to.
    /// </summary>
    public string? RemoteId => Parameters?.GetValueOrDefault("remoteJobId");

    /// <summary>
    /// The null-forgiving JobKind and endpoint id assume both are set whenever IsRentedSubmission
    /// returns true, and SubmittedUtc is simply the entry's own timestamp.
    /// </summary>
    internal static bool TryRead(JobJournalEntry entry, [NotNullWhen(true)] out RentedSubmissionRecord? record)
    {
        if (RemoteRunRecord.IsRentedSubmission(entry, out var endpointId))
        {
            record = new RentedSubmissionRecord(
                entry.JobId,
                entry.JobKind!,
                endpointId!,
                entry.TimestampUtc,
                entry.Parameters);
            return true;
        }

        record = null;
        return false;
    }
}
