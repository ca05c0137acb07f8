/*
 * A likeness library that remembers every name a likeness was trained under, so a shared folder
 * or a renamed likeness can be spoken of by the name the person asked for.
 */
namespace DradeDor.Likeness;

/// <summary>The names each likeness was trained as.</summary>
public interface ILikenessRecordedNames
{
    /// <summary>Every name recorded for the likeness of this id, oldest first; empty when none.</summary>
    IReadOnlyList<string> RecordedNamesOf(string likenessId);
}
