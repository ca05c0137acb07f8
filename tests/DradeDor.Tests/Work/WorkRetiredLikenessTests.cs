using Calletec.Infrastructure.Journal;
using DradeDor.Likeness;
using DradeDor.Sections.Library;

namespace DradeDor.Tests.Work;

/// <summary>Delete from the rail: once retired, a likeness is no longer offered by the registry the rail is built from.</summary>
public sealed class WorkRetiredLikenessTests : IDisposable
{
    private sealed class DataRoot(string root) : IAppDataPaths
    {
        public string Root => root;
        public string JournalPath => Path.Combine(root, "journal");
        public string JournalDatabasePath => Path.Combine(root, "journal.db");
    }

    private readonly string _root = Directory.CreateTempSubdirectory("retired-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void A_likeness_taken_off_the_library_after_its_retirement_leaves_the_rail()
    {
        var versions = new ChosenVersion(new JsonLinesChosenVersionJournal(Path.Combine(_root, "versions.jsonl")));
        var identities = new FileLikenessIdentityStore(new DataRoot(_root), TimeProvider.System, versions);
        var vera = identities.StartNew("Vera");
        var registry = new LikenessRegistry(identities, versions);
        var library = new ChosenVersionLikenessLibrary(versions, identities, new InlineUiDispatcher(), null);
        Assert.Contains(registry.Likenesses, entry => entry.Id == vera.Id);

        library.Remove(vera.Id);

        Assert.DoesNotContain(registry.Likenesses, entry => entry.Id == vera.Id);
        Assert.Null(identities.Current);
    }
}
