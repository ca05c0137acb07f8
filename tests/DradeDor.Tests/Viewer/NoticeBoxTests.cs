/*
 * Tests NoticeBox, which holds one current notice and raises Changed when it is shown or closed.
 * Answering a notice closes it first and then runs the chosen action at most once. Dismiss runs
 * the way out only for a Decision, not for a Choice. A notice shown from inside an answer stays,
 * and answering or closing a notice that is no longer current leaves the box alone.
 */
using DradeDor.Controls;
using DradeDor.Navigation;

namespace DradeDor.Tests;

/// <summary>The app's notice slot: a notice asks, and the answer reaches the caller once.</summary>
public sealed class NoticeBoxTests
{
	[Fact]
	public void Go_on_answer_closes_the_box_and_reaches_the_caller_once()
	{
		// The inline dispatcher runs the work at once on the calling thread, so each command's
		// effect can be asserted on the next line.
		var box = new NoticeBox(new InlineUiDispatcher());
		var changes = 0;
		box.Changed += (_, _) => changes++;
		var wentOn = 0;
		var wayOut = 0;

		box.Show(Notice.Decision("Remove it?", "It leaves the set.", "Remove", () => wentOn++, "Keep", () => wayOut++));
		var shown = box.Current!;
		Assert.Equal("Remove", shown.GoOnLabel);
		// The second GoOn and the Dismiss come after the box has closed, so they run nothing and
		// raise no Changed.
		shown.GoOnCommand.Execute(null);
		shown.GoOnCommand.Execute(null);
		shown.DismissCommand.Execute(null);

		Assert.Null(box.Current);
		Assert.Equal(1, wentOn);
		Assert.Equal(0, wayOut);
		// Two changes: one for Show and one for the close caused by the first answer.
		Assert.Equal(2, changes);
	}

	[Theory]
	[InlineData(true, 1)]
	[InlineData(false, 0)]
	public void Escape_runs_the_way_out_only_where_the_notice_says_so(bool decision, int expectedWayOut)
	{
		var box = new NoticeBox(new InlineUiDispatcher());
		var first = 0;
		var wayOut = 0;
		// Both kinds get the same two actions, so the only difference under test is the notice
		// kind.
		box.Show(decision
			? Notice.Decision("Stop?", "The run stops.", "Stop", () => first++, "Keep going", () => wayOut++)
			: Notice.Choice("Which one?", "Pick a place.", "Here", () => first++, "There", () => wayOut++));

		box.Current!.DismissCommand.Execute(null);

		Assert.Null(box.Current);
		Assert.Equal(0, first);
		// Escape runs the way out for a Decision but closes a Choice without running either
		// action.
		Assert.Equal(expectedWayOut, wayOut);
	}

	[Fact]
	public void A_notice_shown_by_an_answer_stays_on_screen()
	{
		var box = new NoticeBox(new InlineUiDispatcher());
		// This Decision gives no way-out action, only the "Keep" label.
		box.Show(Notice.Decision("Delete?", "It cannot be undone.", "Delete",
			() => box.Show(Notice.DeadEnd("That did not go through", "The file is in use.")), "Keep"));

		box.Current!.GoOnCommand.Execute(null);

		// The answer's own close happens before the action runs, so the failure notice it shows is
		// not removed afterwards.
		Assert.NotNull(box.Current);
		Assert.True(box.Current!.IsFailure);
		Assert.Equal("That did not go through", box.Current.Heading);
	}

	[Fact]
	public void Answering_a_replaced_notice_leaves_the_newer_one_on_screen()
	{
		var box = new NoticeBox(new InlineUiDispatcher());
		box.Show(Notice.Answer("Saved", "Your choice is kept."));
		var older = box.Current!;
		box.Show(Notice.Decision("Remove it?", "It leaves the set.", "Remove", () => { }, "Keep", () => { }));

		// The older notice is no longer current, so its command neither runs anything nor closes
		// the newer one.
		older.WayOutCommand.Execute(null);

		Assert.Equal("Remove it?", box.Current?.Heading);
	}

	[Fact]
	public void A_close_that_finds_nothing_announces_nothing()
	{
		var box = new NoticeBox(new InlineUiDispatcher());
		var changes = 0;
		box.Changed += (_, _) => changes++;
		box.Show(Notice.Answer("Saved", "Your choice is kept."));

		box.Close();
		box.Close();

		// Show and the first Close each raise Changed; the second Close finds no notice and raises
		// nothing.
		Assert.Equal(2, changes);
	}
}
