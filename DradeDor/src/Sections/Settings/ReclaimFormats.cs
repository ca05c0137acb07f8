/*
 * Composite-format templates for the reclaim and model rows; each holds exactly one {0}
 * placeholder, so string.Format must be given exactly one argument, a formatted size or a count.
 */
namespace DradeDor.Sections.Settings;

/// <summary>The sentences the reclaim and model rows fill in with a size or a count.</summary>
internal static class ReclaimFormats
{
    public const string ModelsRemoved = "The models were removed. {0} is free again.";

    public const string RuntimeRemoved = "The tools were removed. {0} is free again. Repair puts them back.";

    /// <summary>
    /// Here {0} is a count of items, not a size.
    /// </summary>
    public const string PartlyRemoved = "Not everything could be removed: {0} items are still there. Close anything that uses them and try again.";

    public const string PreviousKept = "The models that were here before are kept: {0}.";

    public const string PreviousRemoveConfirm = "This removes the models that were here before, {0}. A likeness made with them may then render differently.";

    public const string FetchConfirm = "This downloads about {0}.";
}
