using System.Collections.Generic;

namespace DradeDor.Wizard;

/// <summary>
/// What the sweep after a new likeness was made found: whether it finished, and which
/// leftover photograph copies it deleted.
/// </summary>
internal readonly record struct LeftoverCopySweep(bool Finished, IReadOnlyList<string> Deleted)
{
    /// <summary>How many copies the sweep deleted.</summary>
    internal int Removed => Deleted.Count;

    /// <summary>A finished sweep that deleted nothing.</summary>
    internal static LeftoverCopySweep AlreadyDone { get; } = new(true, System.Array.Empty<string>());

    /// <summary>A sweep that could not decide what to delete and so did not finish.</summary>
    internal static LeftoverCopySweep CouldNotTell { get; } = new(false, System.Array.Empty<string>());
}

/// <summary>The wording of the note about copies a sweep removed.</summary>
internal static class LeftoverCopySweepCopy
{
    internal const string NotePrefix = "Leftover photograph copies removed (card 2628): ";

    internal static string Note(IReadOnlyList<string> deleted)
    {
        System.ArgumentNullException.ThrowIfNull(deleted);
        System.ArgumentOutOfRangeException.ThrowIfLessThan(deleted.Count, 1);
        return NotePrefix + deleted.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ".\n" + string.Join("\n", deleted);
    }
}
