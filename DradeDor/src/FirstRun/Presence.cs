/*
 * The first-run presence checks: each answers one question about this profile's setup. The Marker
 * forms read the first-run markers; the acquisition area registers fuller checks over the data
 * root store, the runtime installer and the model registry where they are available.
 */
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.OutputMark;

namespace DradeDor.FirstRun;

/// <summary>Whether a data root has been chosen and made.</summary>
public interface IDataRootPresence
{
    bool IsPresent { get; }
}

/// <summary>Whether the tools are installed.</summary>
public interface IRuntimePresence
{
    bool IsPresent { get; }
}

/// <summary>Whether the models are staged.</summary>
public interface IModelPresence
{
    bool IsPresent { get; }
}

/// <summary>Whether Preparing was walked through to Ready.</summary>
public interface IPreparingPresence
{
    bool IsPresent { get; }
}

/// <summary>Whether the owner chose to finish setting up later.</summary>
public interface ISetupLaterPresence
{
    bool IsPresent { get; }
}

/// <summary>Whether the owner confirmed the country the output mark is decided by.</summary>
public interface ICountryPresence
{
    bool IsPresent { get; }
}

/// <summary>A presence check that reads one first-run marker, afresh on every ask.</summary>
public abstract class MarkerPresence(IAppDataPaths paths, string marker)
{
    private readonly IAppDataPaths _paths = paths ?? throw new ArgumentNullException(nameof(paths));

    public bool IsPresent => FirstRunMarkers.Exists(_paths, marker);
}

public sealed class MarkerDataRootPresence(IAppDataPaths paths)
    : MarkerPresence(paths, FirstRunMarkers.DataRootReady), IDataRootPresence;

public sealed class MarkerRuntimePresence(IAppDataPaths paths)
    : MarkerPresence(paths, FirstRunMarkers.RuntimeReady), IRuntimePresence;

public sealed class MarkerPreparingPresence(IAppDataPaths paths)
    : MarkerPresence(paths, FirstRunMarkers.PreparingReady), IPreparingPresence;

public sealed class MarkerSetupLaterPresence(IAppDataPaths paths)
    : MarkerPresence(paths, FirstRunMarkers.SetupLater), ISetupLaterPresence;

/// <summary>The country is present once the owner confirmed it in the output-mark profile.</summary>
public sealed class ConfirmedCountryPresence(IOutputMarkProfile? profile) : ICountryPresence
{
    public bool IsPresent => profile is { CountryConfirmed: true, SignUpCountry: not null };
}
