/*
 * Tests WorkTab's gate and content rules. A tab evaluates its gate function on RefreshGate and
 * shows its reason while shut. Once open, it stays open even if the gate later says no. Content is
 * built once and cached, and a stands function can supply other content and another title while it
 * returns an object.
 */
using DradeDor.Sections.Work;

namespace DradeDor.Tests.Work;

/// <summary>The work tabs' gates: a shut tab says why, opens when its gate does, and stays open after.</summary>
public sealed class WorkTabGateTests
{
    [Fact]
    public void Scenes_opens_once_a_version_has_finished_and_stays_open()
    {
        var versions = 0;
        var tab = new WorkTab("scenes", "Scenes", () => new object(), () => TabGates.Scenes(versions), "Train a likeness first to make Scenes.");

        Assert.False(tab.IsOpen);
        Assert.Equal("Train a likeness first to make Scenes.", tab.Reason);

        versions = 1;
        tab.RefreshGate();
        Assert.True(tab.IsOpen);
        Assert.Null(tab.Reason);

        // The gate now returns false, yet the tab stays open after the refresh.
        versions = 0;
        tab.RefreshGate();
        Assert.True(tab.IsOpen);
    }

    [Fact]
    public void A_tab_kept_off_the_rail_while_shut_is_listed_once_it_opens()
    {
        var asked = false;
        // The trailing false keeps the tab off the rail until its gate opens.
        var training = new WorkTab("training", "Training", () => new object(), () => asked, "Training opens once you start a run.", null, false);

        Assert.False(training.IsListed);
        asked = true;
        training.RefreshGate();
        Assert.True(training.IsListed);
    }

    [Fact]
    public void The_screen_is_built_once_and_a_stand_in_takes_its_place_while_it_stands()
    {
        var builds = 0;
        object? standIn = null;
        var tab = new WorkTab("training", "Training", () => { builds++; return new object(); }, () => true, "",
            stands: () => standIn, standInTitle: "The run");

        // Reading Content twice returns the same object and runs the builder only once.
        var own = tab.Content;
        Assert.Same(own, tab.Content);
        Assert.Equal(1, builds);
        Assert.Equal("Training", tab.DisplayTitle);

        // Once stands returns an object, Content and DisplayTitle switch to it and to the given
        // title.
        standIn = new object();
        Assert.Same(standIn, tab.Content);
        Assert.Equal("The run", tab.DisplayTitle);
    }
}
