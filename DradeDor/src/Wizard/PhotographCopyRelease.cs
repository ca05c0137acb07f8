using System.Collections.Generic;

namespace DradeDor.Wizard;

/// <summary>
/// What leaving a likeness's set of copies gave back: which of them were no longer used by
/// anything and were taken away, and which are still used by another likeness and had
/// to stay.
/// </summary>
public sealed record PhotographCopyRelease(
    IReadOnlyList<string> Deleted,
    IReadOnlyList<string> Kept)
{
    /// <summary>Copies that were held back rather than deleted.</summary>
    public IReadOnlyList<string> Held { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// The record that could not be read during the release, or <c>null</c> where
    /// everything read cleanly or there was nothing to read.
    /// </summary>
    public UnreadableRecord? Unreadable { get; init; }

    /// <summary>
    /// A record could not be read, so this release could not tell whether it finished.
    /// </summary>
    public bool CouldNotTell => Unreadable is not null;

    /// <summary>
    /// Copies that were kept because another likeness's record still refers to them.
    /// Empty where nothing was kept for that reason.
    /// </summary>
    public IReadOnlyList<string> KeptForTheirFile { get; init; } = System.Array.Empty<string>();
}

/// <summary>
/// A record this build cannot read, at <see cref="Path"/>.
/// </summary>
public sealed record UnreadableRecord(string Path, UnreadableReason Reason, UnreadableSet Set)
{
    /// <summary>
    /// What could not be done with the record, as a phrase to show to the user.
    /// </summary>
    public string CannotRead => Set is UnreadableSet.ProjectsFolder
        ? "cannot open " + What : "cannot read " + What;

    /// <summary>What the unreadable record was for, named by its set.</summary>
    public string What => Set switch
    {
        UnreadableSet.ThisLikeness => "the record of which photographs this likeness uses",
        UnreadableSet.Draft => "a set of photographs New likeness saved",
        UnreadableSet.ProjectsFolder => "the projects folder in its data folder",
        _ => "the record of which photographs another likeness uses",
    };

    /// <summary>
    /// Why the record could not be read, as a sentence to show to the user.
    /// </summary>
    public string Cause => Reason switch
    {
        UnreadableReason.InUse => "Another program has it open",
        UnreadableReason.NotAllowed => "This computer does not allow Calletec to read it",
        UnreadableReason.Incomplete => "What it holds cannot be read whole",
        _ => "The drive that holds it cannot be reached",
    };

    /// <summary>
    /// Whether the record can be passed over to carry on; not where its content is incomplete.
    /// </summary>
    public bool CanPass => Reason != UnreadableReason.Incomplete;

    /// <summary>
    /// What the user could try about it; empty where there is nothing to suggest.
    /// </summary>
    public string Remedy => Reason switch
    {
        UnreadableReason.InUse => "Close any other program using Calletec's data folder",
        UnreadableReason.NotAllowed => "Allow Calletec to read everything in its data folder",
        UnreadableReason.Incomplete => "",
        _ => "Connect the drive that holds Calletec's data folder",
    };
}
