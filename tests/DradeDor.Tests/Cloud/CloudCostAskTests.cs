/*
 * Checks the cost question asked before a paid cloud job. A stub quoter returns a fixed quote, and
 * `CalletecCloudCostAsk.AskAsync` posts a notice into a `NoticeBox`. The test then answers through
 * that notice's commands. The ask stays pending until one command runs, so its task is started
 * before the answer and awaited after it. A null quote ends the ask as `Unpriced` with nothing
 * shown.
 */
using Calletec.Core.Cloud;
using DradeDor.Controls;
using DradeDor.Sections.CloudGpu;

namespace DradeDor.Tests.Cloud;

/// <summary>The question put before a paid Calletec Cloud job: its quoted cost, yes or no.</summary>
public sealed class CloudCostAskTests
{
    /// <summary>
    /// Quotes the fixed cost it is given. Its start method throws, so any ask that tried to launch
    /// the job would fail the test.
    /// </summary>
    private sealed class Quoting(decimal? cost) : ICalletecCloudJobStarter, ICalletecCloudJobQuote
    {
        public Task<decimal?> TryQuoteAsync(CalletecCloudJobStartRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult(cost);

        public Task<CalletecCloudJobStartResult> TryStartAsync(CalletecCloudJobStartRequest request, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("The cost question never starts a job.");
    }

    private static readonly CalletecCloudJobStartRequest Training = new() { Kind = "train-pipeline" };

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task The_quoted_cost_is_asked_and_only_going_on_confirms_it(bool goOn)
    {
        var box = new NoticeBox(new InlineUiDispatcher());

        // Not awaited yet: the test expects the notice to be in `box.Current` straight away,
        // before any answer is given.
        var asking = CalletecCloudCostAsk.AskAsync(new Quoting(3m), box, Training, "Start training", "This training", true);
        var shown = box.Current!;
        Assert.Equal("Start training with Calletec Cloud?", shown.Heading);
        // A quote of 3 is worded as 3 credits, placed after the subject phrase passed in.
        Assert.Equal("This training takes 3 credits from your Calletec Cloud balance.", shown.Body);
        Assert.Equal("Keep my credits", shown.WayOutLabel);
        // The ask must still be pending while the notice waits for a choice.
        Assert.False(asking.IsCompleted);

        if (goOn)
            shown.GoOnCommand.Execute(null);
        else
            shown.WayOutCommand.Execute(null);

        Assert.Equal(goOn ? CalletecCloudCostAsk.Answer.Confirmed : CalletecCloudCostAsk.Answer.Declined, await asking);
    }

    [Fact]
    public async Task A_job_without_a_price_is_not_asked_and_says_so()
    {
        var box = new NoticeBox(new InlineUiDispatcher());

        Assert.Equal(CalletecCloudCostAsk.Answer.Unpriced,
            await CalletecCloudCostAsk.AskAsync(new Quoting(null), box, Training, "Start training", "This training", true));
        // With no price, no notice is left in the box.
        Assert.Null(box.Current);
    }
}
