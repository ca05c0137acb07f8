/*
 * Builds compare rows whose cells are shown, unavailable or queued, sets votes on them, and checks
 * the counts and the recommendation that CompareTally.Of derives from them.
 */
using DradeDor.Ceremony.Passage;

namespace DradeDor.Tests.Passage;

/// <summary>The tally the compare ends on: what it counts and which version it recommends.</summary>
public sealed class CompareTallyTests
{
    /// <summary>
    /// Each cell gets a picture path unique to its row and epoch, or is marked unavailable when
    /// shown is false.
    /// </summary>
    private static CompareRowViewModel Row(int index, bool shown = true)
    {
        var row = new CompareRowViewModel(index, ComparePrompts.At(index));
        foreach (var cell in row.Cells)
        {
            if (shown)
                cell.Show($"/pictures/{index}-{cell.Epoch}.png");
            else
                cell.Unavailable();
        }
        return row;
    }

    [Fact]
    public void Votes_are_counted_and_the_earlier_version_is_recommended_only_when_it_won()
    {
        var rows = Enumerable.Range(0, 5).Select(i => Row(i)).ToList();
        rows[0].SetVote(CompareEpoch.Earlier);
        rows[1].SetVote(CompareEpoch.Earlier);
        rows[2].SetVote(CompareEpoch.MostRecent);
        rows[3].SetNeither();

        // Rows 0 and 1 vote earlier, row 2 votes most recent, row 3 votes neither and row 4 is
        // untouched. That gives 1, 2, 1 and 1 with four judged, and earlier leads 2 to 1, so
        // earlier is recommended.
        var tally = CompareTally.Of(rows, sampleInFlight: false);

        Assert.Equal((1, 2, 1, 1), (tally.MostRecent, tally.Earlier, tally.Neither, tally.Unjudged));
        Assert.Equal(4, tally.Judged);
        Assert.Equal(CompareEpoch.Earlier, tally.Recommended);

        rows[3].SetVote(CompareEpoch.MostRecent);
        // Switching row 3 to most recent makes the count 2 to 2, and the test expects the tie to
        // go to the most recent version.
        Assert.Equal(CompareEpoch.MostRecent, CompareTally.Of(rows, sampleInFlight: false).Recommended);
    }

    [Fact]
    public void A_pair_without_pictures_is_skipped_once_nothing_is_in_flight()
    {
        var waiting = Row(0, shown: false);
        waiting.Cells[0].Queue();
        var missing = Row(1, shown: false);

        // While a sample is in flight, the row with a queued cell still counts as unjudged, but
        // the row with no pictures at all is already skipped.
        Assert.Equal(1, CompareTally.Of([waiting, missing], sampleInFlight: true).Unjudged);
        Assert.True(missing.IsSkipped);

        waiting.Cells[0].Abandon();
        var settled = CompareTally.Of([waiting, missing], sampleInFlight: false);
        Assert.Equal((0, 2), (settled.Unjudged, settled.Skipped));
        // With no votes at all, the recommendation falls to the most recent version.
        Assert.Equal(CompareEpoch.MostRecent, settled.Recommended);
    }
}
