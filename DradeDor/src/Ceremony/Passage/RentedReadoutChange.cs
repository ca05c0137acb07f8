/*
 * What one progress frame changed on a rented-machine readout.
 */
namespace DradeDor.Ceremony.Passage;

/// <summary>The changes a progress frame made to a rented readout.</summary>
[Flags]
public enum RentedReadoutChange
{
    None = 0,
    /// <summary>The work moved onto a rented card.</summary>
    Entered = 1,
    /// <summary>The work left the rented card and runs here.</summary>
    Left = 2,
    /// <summary>The rented work ended.</summary>
    Ended = 4,
    /// <summary>The stage moved.</summary>
    StageChanged = 8,
    /// <summary>The card was named or changed.</summary>
    CardChanged = 16,
}
