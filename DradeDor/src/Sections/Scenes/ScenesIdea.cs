namespace DradeDor.Sections.Scenes;

/// <summary>One scene idea, a short label and the prompt it stands for.</summary>
/// <remarks>A pair rather than a bare string, because the label shown is not the prompt used.</remarks>
public sealed record ScenesIdea(string Label, string Brief)
{
    /// <summary>Every scene idea offered, one label and one prompt apiece.</summary>
    public static IReadOnlyList<ScenesIdea> All { get; } =
    [
        new ScenesIdea("Formal portrait", "a formal portrait in soft window light, looking at the camera"),
        new ScenesIdea("Sunlit garden", "smiling broadly in a sunlit garden"),
        new ScenesIdea("Dim library", "a serious look in a dim library, side light"),
        new ScenesIdea("At the beach", "at the beach eating an apple"),
        new ScenesIdea("City street", "walking outdoors on a city street, late afternoon light"),
        new ScenesIdea("Rain at night", "wearing a bright red raincoat in heavy rain at night, neon reflections"),
        new ScenesIdea("Cafe table", "alone at a cafe table with a coffee cup, empty chair opposite"),
        new ScenesIdea("Windswept cliff", "full-body standing on a windswept cliff, wide landscape behind"),
    ];
}
