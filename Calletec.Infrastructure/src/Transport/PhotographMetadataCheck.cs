namespace Calletec.Infrastructure.Transport;

/// <summary>
/// What the camera recorded in a finished photograph.
/// </summary>
public enum PhotographMetadataCheck
{
    /// <summary>No location and no timestamp were found.</summary>
    Clean,

    /// <summary>A location or a timestamp was found.</summary>
    CarriesMetadata,

    /// <summary>The file could not be parsed, so neither holds.</summary>
    CannotBeChecked,
}
