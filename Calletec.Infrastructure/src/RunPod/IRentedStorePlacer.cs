namespace Calletec.Infrastructure.RunPod;

/// <summary>Chooses where a rented store is placed.</summary>
public interface IRentedStorePlacer
{
    Task<RentedStorePlace> PlaceAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// awayFrom names a place to avoid, and the result is the chosen place as a string.
    /// </summary>
    Task<string> PlaceStandingAsync(string awayFrom, CancellationToken cancellationToken = default);
}
