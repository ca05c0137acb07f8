namespace DradeDor.Licensing;

/// <summary>
/// One line on the Pass page's row of things a pass unlocks.
/// </summary>
/// <param name="Title">What the row is about.</param>
/// <param name="Caption">
/// What the row adds to it, when the title alone does not say - empty otherwise.
/// </param>
/// <param name="Included">
/// Whether the pass includes the row.
/// </param>
/// <param name="Tip">What the row is, and why it is.</param>
public sealed record PassUnlockRow(
    string Title,
    string Caption,
    bool Included,
    PassTip Tip)
{
    /// <summary>True when the row has a caption to add to its title.</summary>
    public bool HasCaption => Caption.Length > 0;
}
