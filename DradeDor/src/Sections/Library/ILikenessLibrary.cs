/*
 * The likenesses kept on this machine as Scenes and the retirement panel read them: each entry's
 * id, name, where it stands in its lifecycle, and the folders that hold its work. Removing an entry
 * takes it off the list once its retirement has been done.
 */
using Calletec.Core.Lifecycle;

namespace DradeDor.Sections.Library;

/// <summary>One likeness kept on this machine.</summary>
/// <param name="Id">The likeness's id (or its legacy folder).</param>
/// <param name="Name">The name the owner gave it.</param>
/// <param name="Lifecycle">Where it stands: draft, attested, trained or retired.</param>
/// <param name="ArtifactPaths">The folders and files that hold its dataset, caches and checkpoints.</param>
public sealed record LibraryEntry(string Id, string Name, LikenessLifecycle Lifecycle, IReadOnlyList<string> ArtifactPaths)
{
    /// <summary>The lifecycle's state.</summary>
    public LikenessState State => Lifecycle.State;

    /// <summary>When it was first trained, when known.</summary>
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>Where it stands, in words, for the library's card.</summary>
    public string Summary => State switch
    {
        LikenessState.Draft => "Draft",
        LikenessState.Attested => "Not trained yet",
        LikenessState.Trained => "Trained",
        _ => "Retired",
    };

    /// <summary>Whether the library offers to rename it: a retired likeness keeps its name.</summary>
    public bool CanRename => State is not LikenessState.Retired;
}

/// <summary>The likenesses kept on this machine.</summary>
public interface ILikenessLibrary
{
    /// <summary>Every likeness kept, in the order the library lists them.</summary>
    IReadOnlyList<LibraryEntry> Entries { get; }

    /// <summary>Takes the likeness off the list after its retirement.</summary>
    void Remove(string id);
}
