/*
 * Feeds one of a job's progress frames into the activity line.
 */
using Calletec.Infrastructure.Jobs;

namespace DradeDor.Navigation;

public sealed partial class JobActivityViewModel
{
    /// <summary>Takes every figure of <paramref name="progress"/>; a done or failed frame ends the busy state.</summary>
    public void Apply(JobProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        HasError = progress.Error is not null;
        IsDone = progress.Done && !HasError;
        IsBusy = !progress.Done && !HasError && !progress.Cancelled;
        Message = progress.Message ?? progress.Error ?? progress.Phase;
        Percent = progress.Percent;
        BytesTransferred = progress.BytesTransferred;
        BytesTotal = progress.BytesTotal;
        _row.Title = Message ?? string.Empty;
        if (IsBusy)
        {
            if (!_row.IsActive)
            {
                Ledger.Advance(0, progress.StartedUtc);
            }
            Ledger.Percent = progress.Percent;
        }
        else if (IsDone)
        {
            Ledger.Complete();
        }
        else
        {
            Ledger.Stop();
        }
    }
}
