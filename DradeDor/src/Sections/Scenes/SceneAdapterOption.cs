/*
 * Builds the scene-adapter choices: None first and always enabled, then one option per curated
 * adapter, carrying its highest offered frontier and enabled only when that frontier exists.
 */
using Calletec.Core.Rendering.Adapters;

namespace DradeDor.Sections.Scenes;

/// <summary>
/// One selectable plug-in scene adapter, or <see cref="None"/> — the default.
/// </summary>
public sealed class SceneAdapterOption
{
    public SceneAdapterOption(SceneAdapter? adapter, string name, bool isEnabled, double? frontierMax)
    {
        Adapter = adapter;
        Name = name;
        IsEnabled = isEnabled;
        FrontierMax = frontierMax;
    }

    public SceneAdapter? Adapter { get; }

    public string Name { get; }

    public bool IsEnabled { get; }

    public double? FrontierMax { get; }

    /// <summary>
    /// The option the set begins with: no adapter, shown as "None".
    /// </summary>
    public static SceneAdapterOption None { get; } =
        new(adapter: null, name: "None", isEnabled: true, frontierMax: null);

    /// <summary>
    /// Any option built with a null adapter counts as none, not just the static instance.
    /// </summary>
    public bool IsNone => Adapter is null;

    public static IReadOnlyList<SceneAdapterOption> CreateAll()
    {
        // The shared None instance is reused, so every list from CreateAll begins with the same
        // object.
        var options = new List<SceneAdapterOption> { None };
        foreach (var adapter in CuratedSceneAdapters.All)
        {
            // Each adapter is enabled only under its OWN highest offered frontier.
            var frontier = SceneAdapterFrontiers.HighestOfferedFor(adapter.Id);
            var isEnabled = frontier.HasValue;
            // Adapters without a frontier stay listed but disabled, with FrontierMax null.
            options.Add(new SceneAdapterOption(adapter, adapter.Name, isEnabled, frontier));
        }
        return options;
    }
}
