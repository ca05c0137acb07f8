/*
 * Seven in-progress stages in declaration order, then the two endings; Queued is 0 and so the
 * default value.
 */
namespace Calletec.Infrastructure.Jobs;

/// <summary>
/// Where a paid renting is, by meaning. The codes and their lines are this
/// program's own — the vendor's wording about the place that hosts the work never
/// shows here.
/// </summary>
public enum RentedRunStage
{
    Queued,
    Starting,
    Running,
    /// <summary>
    /// Values are numbered in declaration order, so inserting a member shifts every later one, the
    /// two endings included, wherever a stage is stored or compared as a number.
    /// </summary>
    Sending,
    PreparingStore,
    Collecting,
    RemovingStore,

    /// <summary>
    /// The good ending: the work is done and nothing more
    /// needs doing to end the bill. Not a stage in the failure wording's sense
    /// — nothing happened to the store — and not an opening either.
    /// </summary>
    StoreStanding,

    /// <summary>The interruption ending: the renting ended though the work had not, and the store remains yours to keep or remove.</summary>
    StoreStays
}
