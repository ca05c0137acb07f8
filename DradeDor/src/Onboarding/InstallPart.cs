/*
 * Describes one piece of setup progress for binding: its share of the whole, its own percent, its
 * state and a tip, all raising change notifications. IsFailed is recomputed from State, and the
 * generated State property also announces IsFailed so bound views refresh both.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Onboarding;

/// <summary>
/// One moving piece of the Setup page: a name, its share of the whole, how far along, and how it
/// went.
/// </summary>
public sealed partial class InstallPart : ObservableObject
{
    internal InstallPart(string id, string name)
    {
        // Id and Name are fixed at creation; only the progress values change afterwards.
        Id = id;
        Name = name;
    }

    /// <summary>Stable identity of the piece.</summary>
    public string Id { get; }

    public string Name { get; }

    /// <summary>This piece's part of the whole, 0.0-1.0.</summary>
    [ObservableProperty]
    private double _share;

    /// <summary>This piece's own progress, 0.0-100.0.</summary>
    [ObservableProperty]
    private double _percent;

    /// <summary>Where this piece stands.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFailed))]
    private InstallPartState _state;

    /// <summary>
    /// Derived on each read rather than stored, so it always matches State.
    /// </summary>
    public bool IsFailed => State == InstallPartState.Failed;

    /// <summary>How much of the whole this piece is, in bytes.</summary>
    internal long Bytes { get; set; }

    /// <summary>The tip shown for this piece; empty by default.</summary>
    [ObservableProperty]
    private SetupTip _tip = new SetupTip(string.Empty, System.Array.Empty<string>(), null);
}
