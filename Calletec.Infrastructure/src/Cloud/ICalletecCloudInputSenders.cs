/*
 * Per-job sender record keyed by job id: MarkSending sets it, SenderOf looks it up and
 * ClearSending removes it.
 */
namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// Records which sender supplied the input of each Calletec Cloud job.
/// </summary>
public interface ICalletecCloudInputSenders
{
    void MarkSending(string jobId, CalletecCloudInputSender sender);

    void ClearSending(string jobId);

    CalletecCloudInputSender SenderOf(string jobId);
}
