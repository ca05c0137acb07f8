/*
 * Covers LikenessGroup, the rail entry for one likeness. The tests check what it says when folded,
 * whether it can fold or be renamed, and how its menu item ids are built and split back. The
 * rename test runs against PlainStore, which implements Adopt but no Rename of its own. Called
 * through the interface, Rename therefore uses the interface's default, so the test checks that
 * default's rule about names already taken.
 */
using DradeDor.Likeness;
using DradeDor.Sections.Work;

namespace DradeDor.Tests.Work;

/// <summary>The rail's likeness groups: what a folded group says, and which groups may be renamed.</summary>
public sealed class WorkRailGroupTests
{
    /// <summary>
    /// Every entry has the same two-word name, so each group's monogram is expected to be its
    /// initials.
    /// </summary>
    private static LikenessEntry Entry(string id, LikenessProgress state, params LikenessPartEntry[] parts) =>
        new(id, "Ada Lovelace", DateTimeOffset.UnixEpoch, state, parts);

    /// <summary>
    /// Trained reads the same as Ready, and Empty reads as Not started.
    /// </summary>
    [Theory]
    [InlineData(LikenessProgress.Ready, "Collapsed. Ready. Right opens it.")]
    [InlineData(LikenessProgress.Trained, "Collapsed. Ready. Right opens it.")]
    [InlineData(LikenessProgress.Training, "Collapsed. Training. Right opens it.")]
    [InlineData(LikenessProgress.Empty, "Collapsed. Not started. Right opens it.")]
    public void A_folded_group_says_where_its_likeness_stands(LikenessProgress state, string help)
    {
        var group = new LikenessGroup(Entry("a", state, new LikenessPartEntry(LikenessParts.Pictures, LikenessPartState.Ready)), collapsed: true);
        // The group is told of the added item through ItemsChanged before its help text is read.
        group.Items.Add(new LikenessMenuItem(group, LikenessItemKind.Scenes));
        group.ItemsChanged();

        Assert.Equal(help, group.HelpText);
        Assert.Equal("AL", group.Monogram);
    }

    [Fact]
    public void A_group_with_nothing_under_it_cannot_fold_and_says_nothing()
    {
        var group = new LikenessGroup(Entry("a", LikenessProgress.Ready), collapsed: true);

        // With no items the group cannot fold and its help text is empty, even though it was built
        // collapsed.
        Assert.False(group.CanFold);
        Assert.Equal(string.Empty, group.HelpText);
    }

    /// <summary>
    /// An id with the legacy: prefix, or a likeness with no Pictures part, cannot be renamed.
    /// </summary>
    [Theory]
    [InlineData("a", true, true)]
    [InlineData("legacy:a", true, false)]
    [InlineData("a", false, false)]
    public void Only_a_likeness_of_this_install_with_pictures_can_be_renamed(string id, bool pictures, bool canRename)
    {
        var parts = pictures
            ? new[] { new LikenessPartEntry(LikenessParts.Pictures, LikenessPartState.Ready) }
            : new[] { new LikenessPartEntry(LikenessParts.Voice, LikenessPartState.Ready) };
        var group = new LikenessGroup(Entry(id, LikenessProgress.Ready, parts), collapsed: false);

        Assert.Equal(canRename, group.CanRename);
    }

    [Fact]
    public void Renaming_to_the_name_of_another_likeness_on_a_plain_store_neither_switches_nor_reports_success()
    {
        var ada = new LikenessIdentity("a", "Ada", DateTimeOffset.UnixEpoch);
        var bea = new LikenessIdentity("b", "Bea", DateTimeOffset.UnixEpoch);
        ILikenessIdentityStore store = new PlainStore(ada, bea);

        // A name another likeness already holds makes Rename return false and leaves the current
        // likeness as it was, even though Adopt with that name would switch to that likeness.
        Assert.False(store.Rename("a", "Bea"));
        Assert.Equal("a", store.Current.Id);
        // A free name renames the current likeness in place, keeping its id.
        Assert.True(store.Rename("a", "Ann"));
        Assert.Equal(("a", "Ann"), (store.Current.Id, store.Current.Name));
    }

    [Fact]
    public void Entry_ids_follow_the_chosen_group()
    {
        // The likeness id contains a dot, so splitting must find the item after "a.b" rather than
        // at the first dot.
        var group = new LikenessGroup(Entry("a.b", LikenessProgress.Ready, new LikenessPartEntry(LikenessParts.Pictures, LikenessPartState.Ready)), collapsed: false);
        var voice = new LikenessMenuItem(group, LikenessItemKind.AddVoice);
        group.Items.Add(voice);

        Assert.Equal("a.b.add-voice", voice.Id);
        Assert.Equal("Tab.a.b.add-voice", voice.AutomationId);
        // Once the group is chosen, the automation id uses "chosen" in place of the likeness id,
        // while Id keeps the likeness id.
        group.IsChosen = true;
        Assert.Equal("Tab.chosen.add-voice", voice.AutomationId);
        Assert.True(LikenessGroupIds.TrySplit(voice.Id, out var likeness, out var item));
        Assert.Equal(("a.b", "add-voice"), (likeness, item));
    }

    /// <summary>A store that keeps its own Rename default: Adopt binds to the likeness presenting the name.</summary>
    private sealed class PlainStore(params LikenessIdentity[] likenesses) : ILikenessIdentityStore
    {
        public LikenessIdentity Current { get; private set; } = likenesses[0];

        public IReadOnlyDictionary<string, string> Names => likenesses.ToDictionary(likeness => likeness.Id, likeness => likeness.Name);

        /// <summary>
        /// Picks the likeness that already has the name, or else gives the current one that name
        /// with its id unchanged.
        /// </summary>
        public LikenessIdentity Adopt(string name) =>
            Current = likenesses.FirstOrDefault(likeness => likeness.Name == name) ?? Current with { Name = name };

        public LikenessIdentity StartNew(string name) => throw new NotSupportedException();

        public bool Forget(string likenessId) => false;
    }
}
