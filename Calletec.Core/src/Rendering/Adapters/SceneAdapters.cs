/*
 * Scene adapters: published LoRA styles a render can be given on top of the likeness. Each curated
 * entry names where its file is published (repository and pinned revision), its exact length and
 * SHA-256, and the file the app converts it to before a render reads it. The frontier is the
 * highest adapter strength a scene may be offered at.
 *
 * The curated entries' download facts (repository, revision, length, SHA-256) stand nowhere in
 * this code base, and none is made up here, so the curated list is empty: Scenes offers "None"
 * alone until real entries are added.
 */
namespace Calletec.Core.Rendering.Adapters;

/// <summary>One curated scene adapter and the facts that pin its file.</summary>
public sealed record SceneAdapter(
    string Id,
    string Name,
    string Repository,
    string Revision,
    string FileName,
    long ByteLength,
    string Sha256)
{
    /// <summary>The file the converted (merged-key) copy is written to, under the models folder.</summary>
    public string ConvertedFileName => "scene-adapter-" + Id + ".converted.safetensors";
}

/// <summary>The scene adapters this build offers.</summary>
public static class CuratedSceneAdapters
{
    public static IReadOnlyList<SceneAdapter> All { get; } = [];

    public static SceneAdapter? Find(string? id)
        => All.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.Ordinal));
}

/// <summary>The highest strength each adapter is offered at.</summary>
public static class SceneAdapterFrontiers
{
    private static readonly FrozenDictionary<string, double> Highest =
        CuratedSceneAdapters.All.ToFrozenDictionary(a => a.Id, _ => 1.0, StringComparer.Ordinal);

    /// <summary>The highest offered strength, or null for an adapter offered at none.</summary>
    public static double? HighestOfferedFor(string? id)
        => id is not null && Highest.TryGetValue(id, out var frontier) ? frontier : null;
}
