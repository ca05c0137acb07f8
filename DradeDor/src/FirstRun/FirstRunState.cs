/*
 * Reads the presence checks into one assessment of this profile's setup. The profile is set up
 * once Preparing reached Ready, or once the data root, the tools and the models are all in place.
 */
namespace DradeDor.FirstRun;

/// <summary>What the presence checks found, at one moment.</summary>
public sealed record FirstRunAssessment(
    bool DataRoot,
    bool Runtime,
    bool Models,
    bool Preparing,
    bool SetupLater,
    bool Country)
{
    /// <summary>True when this profile needs no setup before the work area opens.</summary>
    public bool IsSetUp => Preparing || (DataRoot && Runtime && Models);
}

/// <summary>Assesses this profile's setup.</summary>
public interface IFirstRunState
{
    /// <summary>Reads every presence check afresh.</summary>
    FirstRunAssessment Assess();
}

/// <summary>The <see cref="IFirstRunState"/> over the registered presence checks.</summary>
public sealed class FirstRunState(
    IDataRootPresence dataRoot,
    IRuntimePresence runtime,
    IModelPresence models,
    IPreparingPresence preparing,
    ISetupLaterPresence setupLater,
    ICountryPresence? country = null) : IFirstRunState
{
    private readonly IDataRootPresence _dataRoot = dataRoot ?? throw new ArgumentNullException(nameof(dataRoot));
    private readonly IRuntimePresence _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
    private readonly IModelPresence _models = models ?? throw new ArgumentNullException(nameof(models));
    private readonly IPreparingPresence _preparing = preparing ?? throw new ArgumentNullException(nameof(preparing));
    private readonly ISetupLaterPresence _setupLater = setupLater ?? throw new ArgumentNullException(nameof(setupLater));

    public FirstRunAssessment Assess() => new(
        _dataRoot.IsPresent,
        _runtime.IsPresent,
        _models.IsPresent,
        _preparing.IsPresent,
        _setupLater.IsPresent,
        country?.IsPresent ?? false);
}
