/*
 * Describes the likeness list, the current choice and a change event, and gives default answers
 * built only from Likenesses: which single likeness has pictures training, and whether a name is
 * already used. The default AddPart refuses every request by returning false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DradeDor.Likeness;

/// <summary>Your list of likenesses and which of them is chosen.</summary>
public interface ILikenessRegistry
{
    /// <summary>Your likenesses now.</summary>
    IReadOnlyList<LikenessEntry> Likenesses { get; }

    /// <summary>The chosen likeness's id, or <c>null</c> when none is chosen.</summary>
    string? SelectedId { get; }

    /// <summary>Picks the likeness of this id.</summary>
    bool Choose(string likenessId);

    /// <summary>Raised when the list or the choice changes.</summary>
    event EventHandler? Changed;

    /// <summary>Records that the likeness of this id has this part added.</summary>
    public bool AddPart(string likenessId, LikenessParts part) => false;

    /// <summary>The id of the only likeness whose pictures are training, or <c>null</c>.</summary>
    public string? TrainingRunLikenessId
    {
        get
        {
            // Collects every entry whose pictures part is Training; entries without a pictures
            // part get null from StateOf and are skipped.
            List<string> ids = Likenesses
                .Where(entry => entry.StateOf(LikenessParts.Pictures) == LikenessPartState.Training)
                .Select(entry => entry.Id)
                .ToList();
            // Two or more training likenesses give null, the same as none.
            return ids.Count == 1 ? ids[0] : null;
        }
    }

    /// <summary>
    /// The name of another likeness already called <paramref name="name"/> (ignoring case and
    /// surrounding spaces), leaving out the likeness of <paramref name="exceptId"/>; <c>null</c> if none.
    /// </summary>
    public string? NameTakenBy(string? name, string? exceptId = null)
    {
        // Null, empty and all-space names are never reported as taken.
        string wanted = name?.Trim() ?? string.Empty;
        if (wanted.Length == 0)
        {
            return null;
        }
        foreach (LikenessEntry entry in Likenesses)
        {
            string existing = entry.Name.Trim();
            // An entry whose id equals exceptId, ignoring case, is skipped, so a likeness being
            // renamed does not clash with itself; with exceptId null every match counts.
            if (string.Equals(existing, wanted, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(entry.Id, exceptId, StringComparison.OrdinalIgnoreCase))
            {
                return existing;
            }
        }
        return null;
    }
}
