/*
 * The kinds of mark drawn on the recording's strip.
 */
namespace DradeDor.Sections.Library.Voice;

/// <summary>What a mark on the strip stands for.</summary>
public enum StripMarkKind
{
    /// <summary>A word of the chosen speaker.</summary>
    Mark,
    /// <summary>A word of another speaker.</summary>
    Other,
    /// <summary>A part that is kept.</summary>
    Kept,
    /// <summary>A part that is left out.</summary>
    Unticked,
    /// <summary>A block of the strip.</summary>
    Block,
}
