/*
 * Enums for the power source and for where work runs and why.
 */
namespace Calletec.Infrastructure.Hardware;

/// <summary>Where the machine draws its power from.</summary>
public enum PowerSource
{
    /// <summary>
    /// Unknown is 0, so a default PowerSource reads as unknown.
    /// </summary>
    Unknown = 0,
    Mains = 1,
    Battery = 2,
}

/// <summary>Where the work runs.</summary>
public enum RenderRoad
{
    /// <summary>The work runs on this computer.</summary>
    ThisComputer = 0,

    /// <summary>The work runs on a rented card.</summary>
    RentedCard = 1,
}

/// <summary>Why the work runs where it does.</summary>
public enum RenderRoadReason
{
    /// <summary>
    /// The values are set explicitly from 0 to 5, so each reason keeps its number if the list is
    /// reordered.
    /// </summary>
    CardHoldsTheRender = 0,
    CardCannotHoldTheRender = 1,
    NoCudaCard = 2,
    CardReportedNothing = 3,
    NoProbe = 4,

    /// <summary>The probe of the card failed.</summary>
    ProbeFailed = 5,
}
