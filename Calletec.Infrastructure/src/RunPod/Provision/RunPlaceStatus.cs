namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>The verdict of resolving a place to a data centre — the shared gate both pool paths test before any auto-selection.</summary>
public enum RunPlaceStatus
{
    /// <summary>Some default data centre falls inside the place, so a run can be placed there.</summary>
    Placed,

    /// <summary>RunPod reported the data centres, but none falls inside the place, so a run cannot be placed there.</summary>
    NoDataCenterQualifies,

    /// <summary>The data-centre catalogue was unavailable, so no verdict and no place could be resolved.</summary>
    CatalogueUnavailable,
}
