/*
 * Which photographs the trainer reads as they are staged: it collects files by extension (JPEG,
 * PNG, WebP, BMP) and decodes them by their content, so a photograph whose content is one of
 * those and whose extension is collected goes in untouched; any other (HEIC, TIFF, or a file whose
 * name does not match its content) needs a trainable copy first, or the trainer leaves it out.
 * BlockSwapGuidance words what a run on this computer does when it swaps blocks.
 */
namespace Calletec.Core.Training;

/// <summary>The photograph formats the trainer reads.</summary>
public static class TrainerPhotographFormats
{
    /// <summary>The extensions the trainer collects, in the order a copy is looked for.</summary>
    public static IReadOnlyList<string> Collected { get; } = [".jpg", ".jpeg", ".png", ".webp", ".bmp"];

    private static readonly FrozenDictionary<string, string> FormatOfExtension = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "JPEG", [".jpeg"] = "JPEG", [".png"] = "PNG", [".webp"] = "WEBP", [".bmp"] = "BMP",
    }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    private const string LeftOutPrefix = "Calletec left out ";
    private const string LeftOutSuffix = " because the trainer cannot read its format. Remove it, or let Calletec make a trainable copy.";

    /// <summary>
    /// Whether the trainer reads the file as staged: its extension is collected and, when the
    /// analysed format is known, the content is the format the extension names.
    /// </summary>
    public static bool ReadsAsStaged(string? path, string? format)
    {
        if (string.IsNullOrWhiteSpace(path) || !FormatOfExtension.TryGetValue(System.IO.Path.GetExtension(path), out var named))
            return false;
        return string.IsNullOrWhiteSpace(format) || string.Equals(Normal(format), named, StringComparison.Ordinal);
    }

    public static string LeftOutRefusal(string fileName) => LeftOutPrefix + fileName + LeftOutSuffix;

    public static bool IsLeftOutRefusal(string? message)
        => message is not null && message.StartsWith(LeftOutPrefix, StringComparison.Ordinal)
           && message.EndsWith(LeftOutSuffix, StringComparison.Ordinal);

    private static string Normal(string format)
    {
        var upper = format.Trim().TrimStart('.').ToUpperInvariant();
        return upper is "JPG" ? "JPEG" : upper;
    }
}

/// <summary>What a run on this computer says about swapping blocks.</summary>
public static class BlockSwapGuidance
{
    public static bool LocalRunWillSwap(int blocksToSwap) => blocksToSwap > 0;

    public static string LocalSwapNotice()
        => "This card cannot hold the whole model, so part of it waits in the computer's memory and moves to the card as it is needed. Training runs, more slowly.";
}
