/*
 * Describes one card in a drive picker as an immutable value. A card is either a real drive or
 * folder, built through Drive, or the single folder-picker card, built through FolderPicker,
 * because the constructor is private. Drive works out usability from whether a refusal sentence
 * was given. The computed properties turn the stored fields into what a card needs: whether it is
 * the picker, whether it can be picked, and its second line of text. Equality covers every stored
 * field, so two choices built from the same readings compare equal and hash alike.
 */
using System;

namespace DradeDor.Onboarding;

/// <summary>
/// One way to answer "where does the work live?": a drive to install onto, or the card that opens a
/// folder picker.
///
/// An immutable value compared by value. Equality is written by hand over every field the card's
/// sentence is made of, including the <see cref="Gauge"/>.
/// </summary>
public sealed class DriveChoice : IMachineChoiceEntry, IEquatable<DriveChoice>
{
    /// <summary>
    /// Private, so every instance comes from Drive or FolderPicker; it stores its arguments as
    /// given and checks none of them.
    /// </summary>
    DriveChoice(string? root, string name, string? free, string? of, MachineGauge? gauge, bool usable, string? whyNot, bool isCurrent)
    {
        Root = root;
        Name = name;
        Free = free;
        Of = of;
        Gauge = gauge;
        IsUsable = usable;
        WhyNot = whyNot;
        IsCurrent = isCurrent;
    }

    /// <summary>The root — "D:\", or a folder the user picked. Null for the folder picker. Compared, so never localized.</summary>
    public string? Root { get; }

    /// <summary>The name the card shows for this choice.</summary>
    public string Name { get; }

    /// <summary>How much of it is free, as the words the card says. Null for the folder picker.</summary>
    public string? Free { get; }

    /// <summary>"free of <total>" — the other half of the size line. Null for the folder picker.</summary>
    public string? Of { get; }

    /// <summary>
    /// The drive's own gauge. Null on the folder-picker card, which names no drive until the user picks one.
    /// </summary>
    public MachineGauge? Gauge { get; }

    /// <summary>Whether there is room for the work here. When false, <see cref="WhyNot"/> is the sentence.</summary>
    public bool IsUsable { get; }

    /// <summary>
    /// Why this can't be the answer, in words — or null.
    /// </summary>
    public string? WhyNot { get; }

    /// <summary>
    /// Whether this drive is the one already in use.
    /// </summary>
    public bool IsCurrent { get; }

    /// <summary>The folder picker, which names no drive until the user picks one.</summary>
    public bool IsFolderPicker => Root == null;

    /// <summary>Whether the choice can be picked: it is usable, or it is already the current one.</summary>
    public bool CanBePicked => IsUsable || IsCurrent;

    /// <summary>
    /// The line under the name: the reason it can't be chosen, or else the size line.
    /// </summary>
    public string? Under => WhyNot ?? Of;

    /// <summary>
    /// IsUsable is not passed in but set from whyNot being null, so a refusal sentence and
    /// usability can never disagree. For example, a whyNot of "Needs a drive with more room." gives
    /// IsUsable false and Under returns that sentence, while CanBePicked stays true only if
    /// isCurrent is true.
    /// </summary>
    internal static DriveChoice Drive(string root, string name, string free, string of, MachineGauge gauge, string? whyNot, bool isCurrent)
        => new(root, name, free, of, gauge, whyNot == null, whyNot, isCurrent);

    /// <summary>
    /// A null Root makes IsFolderPicker true, and usable being true means it can always be picked.
    /// Under is null, since both WhyNot and Of are null.
    /// </summary>
    internal static DriveChoice FolderPicker()
        // The folder picker names the action rather than a drive, and has nothing to send until a
        // folder is picked.
        => new(
            root: null, name: MachineCopy.ChooseAFolder, free: null, of: null, gauge: null,
            usable: true, whyNot: null, isCurrent: false);

    // `StringComparison.Ordinal`, not a culture comparison: the root is a path and is compared exactly.

    /// <inheritdoc />
    public bool Equals(DriveChoice? other)
    {
        if (other is null)
        {
            return false;
        }

        // Gauge goes through the static object.Equals, which treats two nulls as equal, so two
        // folder-picker cards compare equal; otherwise it defers to the gauge's own Equals.
        return string.Equals(Root, other.Root, StringComparison.Ordinal)
            && string.Equals(Name, other.Name, StringComparison.Ordinal)
            && string.Equals(Free, other.Free, StringComparison.Ordinal)
            && string.Equals(Of, other.Of, StringComparison.Ordinal)
            && Equals(Gauge, other.Gauge)
            && IsUsable == other.IsUsable
            && string.Equals(WhyNot, other.WhyNot, StringComparison.Ordinal)
            && IsCurrent == other.IsCurrent;
    }

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as DriveChoice);

    // Hashes a subset of the fields Equals compares, so equal values always hash alike.

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Root, Name, Free, IsCurrent);

    /// <summary>The name.</summary>
    public override string ToString() => Name;
}
