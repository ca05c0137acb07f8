/*
 * Holds the text of one cloud GPU tile and can join its tip lines into a single sentence run for
 * reading aloud.
 */
namespace DradeDor.Sections.CloudGpu;

using System;
using System.Linq;

/// <summary>
/// A tile in the cloud GPU section: a title and a caption, each of which may be flagged as a warning,
/// and the optional lines of its tip.
/// </summary>
public sealed record CloudGpuTile(
    string Title,
    string Caption,
    bool TitleWarns = false,
    bool CaptionWarns = false,
    string? TipHeading = null,
    string? TipMono = null,
    string? TipLine = null,
    string? TipLine2 = null,
    string? TipQuiet = null)
{
    /// <summary>
    /// Trims each non-blank tip part in field order, adds a period unless it already ends in '.',
    /// '?' or '!', and joins the parts with spaces; for example, "Fast" and "Costly!" become "Fast.
    /// Costly!". It is null when every part is blank.
    /// </summary>
    public string? Spoken
    {
        get
        {
            var parts = new[] { this.TipHeading, this.TipMono, this.TipLine, this.TipLine2, this.TipQuiet }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => part!.Trim())
                .Select(part => part.EndsWith('.') || part.EndsWith('?') || part.EndsWith('!') ? part : part + ".")
                .ToArray();
            return parts.Length == 0 ? null : string.Join(' ', parts);
        }
    }
}
