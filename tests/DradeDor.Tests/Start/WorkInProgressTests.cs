/*
 * Tests WorkInProgress.Track: tracked work counts as going only while its ledger is working, and
 * only until the tracking handle is disposed. ShellBusy reads the same WorkInProgress, so its busy
 * flag follows the tracked run.
 */
using DradeDor.Navigation;

namespace DradeDor.Tests.Start;

public sealed class WorkInProgressTests
{
    [Fact]
    public void Tracked_work_counts_as_going_only_while_its_ledger_works_and_until_it_is_untracked()
    {
        var work = new WorkInProgress();
        var ledger = new EffortLedgerViewModel();
        ledger.Show(["Training"]);
        var busy = new ShellBusy(work);
        using var tracking = work.Track(WorkKind.Run, ledger, "training");

        // Tracking alone adds nothing: the ledger is shown with a step but has not started
        // working.
        Assert.Empty(work.Working);
        Assert.False(busy.IsBusy);

        // Advancing to step 0 sets the ledger working, and only now does the Run entry appear.
        ledger.Advance(0, null);
        Assert.Equal(WorkKind.Run, Assert.Single(work.Working).Kind);
        Assert.True(work.IsRunInProgress);
        Assert.True(busy.IsBusy);

        // Untracking removes the entry while the ledger is still working.
        tracking.Dispose();
        Assert.Empty(work.Working);
        Assert.False(work.IsRunInProgress);
    }
}
