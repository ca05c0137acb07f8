/*
 * Describes one part of the path above the steps. The view reads IsLink and IsPlain, which are
 * always opposites, to draw the part as a clickable link or as plain text.
 */
using CommunityToolkit.Mvvm.Input;

namespace DradeDor.Sections.NewLikeness.WindowRecording;

/// <summary>
/// One part of the path above the steps — "Record a window > Window
/// and area > …".
/// </summary>
/// <param name="Text">The part's label.</param>
/// <param name="Go">Moves to the step this part names. Null when the
/// part is not clickable.</param>
/// <param name="IsCurrent">True for the step on the screen — the one part that cannot be
/// clicked.</param>
public sealed record CrumbPart(string Text, IRelayCommand? Go, bool IsCurrent)
{
    /// <summary>True when <see cref="Go"/> may be invoked.</summary>
    public bool IsLink => Go is not null && !IsCurrent;

    /// <summary>
    /// True for the current part and for any part without a command.
    /// </summary>
    public bool IsPlain => !IsLink;

    /// <summary>The chevron before every part but the first.</summary>
    public bool HasChevron { get; init; }
}
