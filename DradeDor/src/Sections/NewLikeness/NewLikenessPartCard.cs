/*
 * Describes one ticked card for a kind of protected part, with its text, the permission it needs
 * and which icon it shows. Each change of the tick calls back to whoever built the card.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Likeness;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// One kind of protected part, drawn as a ticked card on the first screen: its name, two lines about it, and whose
/// permission it needs, if anyone's.
/// </summary>
public sealed partial class NewLikenessPartCard : ObservableObject
{
    /// <summary>
    /// Called every time the tick changes, so the owner can react to the new choice.
    /// </summary>
    private readonly Action _changed;

    [ObservableProperty]
    private bool _isTicked;

    /// <summary>The kind of protected part the card stands for.</summary>
    public LikenessParts Part { get; }

    public string Title { get; }

    /// <summary>The first line under the heading.</summary>
    public string Line { get; }

    /// <summary>The second line under the heading.</summary>
    public string Need { get; }

    /// <summary>Whose permission the part needs, or <c>null</c>.</summary>
    public string? Permission { get; }

    /// <summary>True when the card names a permission.</summary>
    public bool HasPermission => Permission is not null;

    /// <summary>True when the card is drawn with the pictures icon.</summary>
    public bool DrawsPicturesIcon => Part == LikenessParts.Pictures;

    /// <summary>True when the card is drawn with the voice icon.</summary>
    public bool DrawsVoiceIcon => Part == LikenessParts.Voice;

    /// <summary>The heading and its two lines, read as one sentence.</summary>
    public string SpokenHelp =>
        Permission is null ? $"{Line} {Need}." : $"{Line} {Need}. {Permission}";

    internal NewLikenessPartCard(LikenessParts part, string title, string line, string need, string? permission, bool ticked,
        Action changed)
    {
        Part = part;
        Title = title;
        Line = line;
        Need = need;
        Permission = permission;
        // Sets the backing field directly so the starting tick does not call _changed while the
        // card is being built.
        _isTicked = ticked;
        _changed = changed;
    }

    /// <summary>
    /// The generated setter calls this only when the value really changes, so setting the same tick
    /// again does not call _changed.
    /// </summary>
    partial void OnIsTickedChanged(bool value) => _changed();
}
