/*
 * The string values a .safetensors file keeps in its metadata block, read by SafetensorsHeader.
 * None (also named Absent) stands for a file with no readable block.
 */
namespace Calletec.Core.Rendering.Provenance;

/// <summary>The string values of a .safetensors metadata block.</summary>
public sealed class LoraMetadata
{
    private LoraMetadata(IReadOnlyDictionary<string, string> values) => Values = values;

    /// <summary>No readable metadata block.</summary>
    public static LoraMetadata None { get; } = new(new Dictionary<string, string>(StringComparer.Ordinal));

    /// <summary>The same as <see cref="None"/>.</summary>
    public static LoraMetadata Absent => None;

    /// <summary>The block's string values by name.</summary>
    public IReadOnlyDictionary<string, string> Values { get; }

    public bool IsEmpty => Values.Count == 0;

    public string? this[string name] => Values.TryGetValue(name, out var value) ? value : null;

    /// <summary>The metadata holding these values; None when there are none.</summary>
    public static LoraMetadata From(IReadOnlyDictionary<string, string>? values)
        => values is null || values.Count == 0
            ? None
            : new LoraMetadata(new Dictionary<string, string>(values, StringComparer.Ordinal));
}
