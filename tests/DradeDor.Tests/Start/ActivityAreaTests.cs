/*
 * Tests that ActivityAreaViewModel shows the newest open piece of work, goes back to the older one
 * when the newest ends, and clears when the last ends. While it is busy, the area also registers
 * one Maintenance entry with the WorkInProgress it was given, and removes it when it goes idle.
 */
using DradeDor.Navigation;

namespace DradeDor.Tests.Start;

public sealed class ActivityAreaTests
{
    [Fact]
    public void The_area_names_the_newest_open_work_and_clears_when_the_last_closes()
    {
        var work = new WorkInProgress();
        using var area = new ActivityAreaViewModel(new InlineUiDispatcher(), work: work);

        // Begin returns a disposable handle; disposing it ends that piece of work.
        var load = area.Begin("Loading the photographs");
        var save = area.Begin("Saving the draft");
        Assert.True(area.IsBusy);
        Assert.Equal("Saving the draft", area.What);
        Assert.Equal("Saving the draft", area.Ledger.Active?.Title);
        // The area's own upkeep is on the window's register while it is busy.
        Assert.Equal(WorkKind.Maintenance, Assert.Single(work.Working).Kind);

        save.Dispose();
        // Ending the newest goes back to the older one that is still open.
        Assert.Equal("Loading the photographs", area.What);

        load.Dispose();
        // Only when the last handle is disposed do the busy flag, the ledger and the register
        // entry all clear together.
        Assert.False(area.IsBusy);
        Assert.False(area.Ledger.IsWorking);
        Assert.Empty(work.Working);
    }
}
