/*
 * Whether an action is open to the owner now, and, when it is not, the sentence that says why.
 */
namespace DradeDor.Navigation;

/// <summary>An action's availability: open, or withheld with the reason shown beside it.</summary>
public sealed record Availability
{
    private Availability(bool isAvailable, string? reason)
    {
        IsAvailable = isAvailable;
        Reason = reason;
    }

    /// <summary>True when the action may be taken now.</summary>
    public bool IsAvailable { get; }

    /// <summary>Why the action is withheld; null while it is available.</summary>
    public string? Reason { get; }

    /// <summary>The action is open.</summary>
    public static Availability Available { get; } = new(true, null);

    /// <summary>The action is withheld for <paramref name="reason"/>.</summary>
    public static Availability Withheld(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new Availability(false, reason);
    }
}
