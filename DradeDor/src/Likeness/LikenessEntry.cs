using System;
using System.Collections.Generic;
using System.Linq;

namespace DradeDor.Likeness;

/// <summary>One part of a likeness: training pictures, or a voice to speak with.</summary>
public sealed record LikenessPartEntry(LikenessParts Part, LikenessPartState State);

/// <summary>
/// One entry in your list of likenesses: who it is, when it was made, how far
/// along it is, and which parts it already has.
/// </summary>
public sealed record LikenessEntry(
    string Id,
    string Name,
    DateTimeOffset? CreatedUtc,
    LikenessProgress State,
    IReadOnlyList<LikenessPartEntry> Parts)
{
    /// <summary>
    /// The prefix a train from before multi-likeness projects is known by
    /// (<c>legacy:</c> + what it was called).
    /// </summary>
    public const string LegacyIdPrefix = "legacy:";

    /// <summary>Whether <paramref name="id"/> is a legacy train.</summary>
    public static bool IsLegacyId(string? id) =>
        id != null && id.StartsWith(LegacyIdPrefix, StringComparison.Ordinal);

    /// <summary>Whether this entry is a legacy train.</summary>
    public bool IsLegacy => IsLegacyId(Id);

    /// <summary>
    /// The parts this likeness has.
    /// <see cref="LikenessParts.None"/> for an entry with no <see cref="Parts"/>.
    /// </summary>
    public LikenessParts Has =>
        Parts.Aggregate(LikenessParts.None, (set, part) => set | part.Part);

    /// <summary>The parts it does not have yet.</summary>
    public LikenessParts Missing =>
        (LikenessParts.Pictures | LikenessParts.Voice) & ~Has;

    /// <summary>Where this part has got to, or <c>null</c> if the likeness does not have it.</summary>
    public LikenessPartState? StateOf(LikenessParts part) =>
        Parts.FirstOrDefault(entry => entry.Part == part)?.State;

    /// <summary>Two entries are equal when their values are, comparing the parts element by element.</summary>
    public bool Equals(LikenessEntry? other) =>
        other is not null &&
        string.Equals(Id, other.Id, StringComparison.Ordinal) &&
        string.Equals(Name, other.Name, StringComparison.Ordinal) &&
        CreatedUtc == other.CreatedUtc &&
        State == other.State &&
        Parts.SequenceEqual(other.Parts);

    /// <inheritdoc />
    public override int GetHashCode() =>
        HashCode.Combine(Id, Name, CreatedUtc, State, Has);
}
