using System.Text.Json.Serialization;

namespace DradeDor.Sections.Retirement;

/// <summary>
/// A deletion, recorded <b>after</b> it completed (<c>likenesses/{id}/retirement.json</c>).
/// </summary>
/// <remarks>
/// What remains of the deleted likeness is a file with a date and a few lines, written to a
/// person's own disk. It is written last, after every file has verifiably gone: while it exists
/// the likeness is history, and the journal's listing skips it. A deletion that stopped short
/// writes nothing and is found again at the next launch. <see cref="Name"/> is not in the file:
/// the likeness is deleted, and writing its name anywhere after deleting it would be a lie — the
/// history is the date and what was removed. <paramref name="DeletedPaths"/> are each file
/// deleted, in deletion order.
/// </remarks>
public sealed record RetirementRecord(
    string Id,
    [property: JsonIgnore] string Name,
    DateTimeOffset RetiredUtc,
    IReadOnlyList<string> DeletedPaths,
    bool CeremonyEarned);
