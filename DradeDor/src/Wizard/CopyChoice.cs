using System;
using System.Collections.Generic;

namespace DradeDor.Wizard;

/// <summary>
/// What the Release screen should do about extra copies: the photograph folders whose
/// leftovers can be removed, or the one record it could not read.
/// </summary>
public sealed record CopyChoice
{
    /// <summary>
    /// Copies kept because another likeness's record still refers to them.
    /// </summary>
    public IReadOnlyList<string> KeptForTheirFile { get; init; } = System.Array.Empty<string>();

    private CopyChoice(IReadOnlyList<string> copies, UnreadableRecord? unreadable)
    {
        Copies = copies;
        Unreadable = unreadable;
    }

    /// <summary>
    /// Photograph folders whose leftover files can be removed.
    /// </summary>
    public IReadOnlyList<string> Copies { get; }

    /// <summary>
    /// The record that could not be read, or <c>null</c>.
    /// </summary>
    public UnreadableRecord? Unreadable { get; }

    public static CopyChoice Of(IEnumerable<string> copies)
    {
        ArgumentNullException.ThrowIfNull(copies);
        var list = new System.Collections.Generic.List<string>();
        list.AddRange(copies);
        return new CopyChoice(new System.Collections.ObjectModel.ReadOnlyCollection<string>(list), null);
    }

    public static CopyChoice CouldNotTell(UnreadableRecord unreadable)
    {
        ArgumentNullException.ThrowIfNull(unreadable);
        return new CopyChoice(Array.Empty<string>(), unreadable);
    }
}
