/*
 * Shows a cost confirmation in the notice box before a paid cloud job is submitted, and turns the
 * reply into an Answer. It needs a box and a starter that can also quote; a missing or
 * non-positive quote skips the question. The two buttons, a replacing notice and cancellation all
 * try to complete one shared TaskCompletionSource, and whichever does so first decides the
 * outcome. The change handler is attached only while waiting and is always removed in the finally
 * block.
 */
namespace DradeDor.Sections.CloudGpu;

using System;
using System.Threading;
using System.Threading.Tasks;

using DradeDor.Controls;
using Calletec.Core.Cloud;

/// <summary>
/// The question asked before money is spent on the user's behalf: the quoted cost, yes or no.
/// </summary>
/// <remarks>
/// Skipped where there is nothing to quote: no box, a starter that cannot quote, or no price.
/// </remarks>
internal static class CalletecCloudCostAsk
{
    internal enum Answer
    {
        /// <summary>Approved - submit.</summary>
        Confirmed,

        /// <summary>Refused - nothing submitted for this step.</summary>
        Declined,

        /// <summary>
        /// Nothing was quoted: no box, no seam to quote through, or no positive price.
        /// </summary>
        Unpriced,
    }

    /// <summary>
    /// Asks the question and says which answer stands: <see cref="Answer.Unpriced"/> when there is nothing
    /// to ask (no box, no seam, no price), otherwise the user's confirmation or refusal.
    /// </summary>
    internal static async Task<Answer> AskAsync(
        ICalletecCloudJobStarter? starter, INoticeBox? box, CalletecCloudJobStartRequest request,
        string act, string what, bool confirmTakesFocus, CancellationToken cancellationToken = default)
    {
        if (box is null || starter is not ICalletecCloudJobQuote quoter)
        {
            return Answer.Unpriced;
        }

        // Resuming on the captured context keeps the box calls that follow on the caller's
        // context.
        var cost = await quoter.TryQuoteAsync(request, cancellationToken).ConfigureAwait(true);
        if (cost is not { } value || value <= 0)
        {
            return Answer.Unpriced;
        }

        // Continuations run asynchronously, so a button click that sets the result does not run
        // the rest of this method inside its click handler.
        var answered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var notice = Notice.Decision(
            CalletecCloudCopy.CostAskHeading(act),
            CalletecCloudCopy.CostAskBody(what, value),
            act, () => answered.TrySetResult(true),
            "Keep my credits", () => answered.TrySetResult(false),
            confirmTakesFocus);

        box.Show(confirmTakesFocus ? notice.WithGoOnFocused() : notice);
        // Records the notice this call put up, so later changes and cancellation can tell it apart
        // from any other notice.
        var ours = box.Current;
        box.Changed += OnChanged;
        try
        {
            // Cancellation faults the wait with OperationCanceledException; the registration lasts
            // only as long as the wait.
            using var registration = cancellationToken.Register(() => answered.TrySetCanceled(cancellationToken));
            return await answered.Task.ConfigureAwait(true)
                ? Answer.Confirmed
                : Answer.Declined;
        }
        catch (OperationCanceledException)
        {
            // Cancelled: close the modal if it is still the one standing.
            if (ReferenceEquals(box.Current, ours))
            {
                box.Close();
            }

            throw;
        }
        finally
        {
            box.Changed -= OnChanged;
        }

        // Another notice taking this one's place counts as a refusal.
        void OnChanged(object? sender, EventArgs e)
        {
            var current = box.Current;
            // An emptied box (null Current) does not settle the answer; only a different notice
            // counts as a refusal.
            if (current is not null && !ReferenceEquals(current, ours))
            {
                answered.TrySetResult(false);
            }
        }
    }
}
