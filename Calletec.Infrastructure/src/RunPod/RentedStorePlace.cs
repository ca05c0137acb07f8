/*
 * Records the data centre a store lands in and whether it is the card's own; the data centre is
 * trimmed and must not be blank.
 */
namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Where a rented run's storage volume lands: the place the card was placed, or any
/// place the placement offered when none was named.
/// </summary>
/// <remarks>
/// <see cref="BesideTheCard"/> says whether the volume's place is the card's own.
/// </remarks>
public sealed record RentedStorePlace(string DataCentre, bool BesideTheCard)
{
    /// <summary>
    /// Redeclaring the property routes the positional value through Required, so a blank data
    /// centre throws at construction.
    /// </summary>
    public string DataCentre { get; } = Required(DataCentre);

    private static string Required(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        return value.Trim();
    }
}
