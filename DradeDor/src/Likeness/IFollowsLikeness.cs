/*
 * A screen that shows one likeness at a time and is pointed at another when the rail chooses it.
 */
namespace DradeDor.Likeness;

/// <summary>A screen that follows the likeness chosen on the rail.</summary>
public interface IFollowsLikeness
{
    /// <summary>Points the screen at this likeness.</summary>
    void FollowLikeness(string likenessId, string? name);
}
