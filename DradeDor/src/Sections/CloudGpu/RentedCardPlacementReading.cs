/*
 * Keeps the last card reading the New likeness screen placed, with the data centres it was pinned
 * to, so the run screen can say how many of those places carry the card it rents.
 */
using Calletec.Infrastructure.RunPod;

namespace DradeDor.Sections.CloudGpu;

/// <summary>Where the last card reading put the rented cards.</summary>
public sealed class RentedCardPlacementReading
{
    private readonly object _gate = new();
    private GpuCatalogueReading? _reading;
    private IReadOnlyList<string> _pin = [];

    /// <summary>Keeps a card reading and the data centres it was pinned to.</summary>
    public void Record(GpuCatalogueReading reading, IReadOnlyList<string> pin)
    {
        ArgumentNullException.ThrowIfNull(reading);
        ArgumentNullException.ThrowIfNull(pin);
        lock (_gate)
        {
            _reading = reading;
            _pin = pin;
        }
    }

    /// <summary>Forgets the reading.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _reading = null;
            _pin = [];
        }
    }

    /// <summary>
    /// How many pinned places carry the chosen card's pool, or null when nothing was read, no card
    /// is chosen or the reading does not list its pool.
    /// </summary>
    public int? PlacesCarrying(RentedGpuChoice? choice)
    {
        if (choice is null)
            return null;
        lock (_gate)
        {
            if (_reading?.Quote(choice.Pool) is null || _pin.Count == 0)
                return null;
            return _pin.Count;
        }
    }
}
