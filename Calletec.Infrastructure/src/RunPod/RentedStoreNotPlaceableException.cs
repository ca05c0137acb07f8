/*
 * Raised when no data centre can hold a store beside the card. It carries the region choice and
 * the filtered data-centre IDs for diagnostics. Its message depends on the choice: with Anywhere
 * chosen, no region advice is given; with regions ticked, the user is told to change them. A
 * separate message is used when the place list could not be read at all.
 */
namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// No eligible GPU place can hold a rented run's storage next to the card: the volume and
/// the card go together or not at all, so waiting for stock does not help, while choosing
/// other places or Anywhere may.
/// </summary>
public sealed class RentedStoreNotPlaceableException : Exception
{
    /// <summary>
    /// Public so other messages can reuse the exact clause.
    /// </summary>
    public const string WaitingWillNotChangeIt = "Waiting for stock will not change that.";

    /// <summary>
    /// The sentence shared by the run's own refusal (<see cref="Exception.Message"/>) and the
    /// ledger's account of why the run stopped.
    /// </summary>
    public static string NoPlaceHoldsAStore(RunPlaceChoice choice)
    {
        ArgumentNullException.ThrowIfNull(choice);
        // The tail differs by the shape of the choice: some region is ticked and none
        // holds the pair → name the two levers (tick another, or let it find a place);
        // Anywhere and still none → naming a lever would be dead advice.
        var beginning = choice.Anywhere
            ? "Today no RunPod place"
            : "Today no place you ticked";
        // Example: a choice of ticked regions gives "Today no place you ticked can hold …", the
        // waiting clause, and then the Settings advice.
        var sentence = beginning
        + " can hold the small store a rented training run needs, one that exists only " +
        "for the length of the run and is deleted when your likeness has arrived, so no " +
        "rented training run can be placed. " + WaitingWillNotChangeIt;
        if (!choice.Anywhere)
        {
            // Left off for Anywhere, because no wider choice remains to suggest.
            sentence += " Tick another region, or Anywhere RunPod has a place, in Settings.";
        }

        return sentence;
    }

    /// <summary>
    /// The place choice that was turned away, and the allowed places the placement's
    /// filter kept from the account's list.
    /// </summary>
    /// <param name="placesUnread">
    /// The list of places was never read (its read failed): a different message, so it
    /// can be told from a genuine absence of capacity.
    /// </param>
    public RentedStoreNotPlaceableException(
        RunPlaceChoice choice,
        IReadOnlyList<string> allowedDataCenterIds,
        bool placesUnread = false)
        : base(placesUnread
            ? "The places RunPod has could not be read right now, so no rented run can be placed. " +
                "A later attempt may succeed."
            : NoPlaceHoldsAStore(choice))
    {
        // When placesUnread is false, NoPlaceHoldsAStore has already thrown on a null choice; this
        // check covers the unread case, whose message never touches the choice.
        ArgumentNullException.ThrowIfNull(choice);
        ArgumentNullException.ThrowIfNull(allowedDataCenterIds);
        Choice = choice;
        AllowedDataCenterIds = allowedDataCenterIds;
        PlacesUnread = placesUnread;
    }

    /// <summary>The user's region choice that was turned away.</summary>
    public RunPlaceChoice Choice { get; }

    /// <summary>The filtered data-centre IDs, for diagnostics.</summary>
    public IReadOnlyList<string> AllowedDataCenterIds { get; }

    /// <summary>
    /// Whether the places list itself was unreadable — so "no eligible place" here means
    /// can-not-see-the-places, not that none has the capacity.
    /// </summary>
    public bool PlacesUnread { get; }
}
