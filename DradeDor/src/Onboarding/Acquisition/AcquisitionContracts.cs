/*
 * The acquisition seams whose implementations live in this folder: where training is meant to run
 * (the compute intent and its store), the data-root and models-folder choosers, the folder picker
 * and the app's own install folder they check against. AppContextInstallLocation answers the app
 * folder from the running process.
 */
namespace DradeDor.Onboarding.Acquisition;

/// <summary>Where the person means training to run; decides what installs and downloads.</summary>
public enum ComputeIntent
{
    /// <summary>Not asked yet.</summary>
    Unanswered,
    /// <summary>On this computer.</summary>
    ThisMachine,
    /// <summary>On a rented card (Calletec Cloud).</summary>
    RentedGpu,
    /// <summary>Both here and on a rented card.</summary>
    Both,
}

/// <summary>Keeps the compute intent (<c>setup/compute-intent.json</c>).</summary>
public interface IComputeIntentStore
{
    public ComputeIntent Current { get; }

    public event EventHandler? Changed;

    public void Save(ComputeIntent intent);
}

/// <summary>Chooses where Calletec keeps its work, under the data-root rules.</summary>
public interface IDataRootLocation
{
    public string? Current { get; }

    public DataRootLocationResult Choose(string folder);

    public Task<DataRootLocationResult?> ChooseAsync(CancellationToken cancellationToken = default);

    public Task<string?> PickAsync(CancellationToken cancellationToken = default);

    public DataRootLocationResult Preview(string folder);
}

/// <summary>Asks the person for a folder; null when they cancel.</summary>
public interface IFolderPicker
{
    public Task<string?> PickFolderAsync(string title, CancellationToken cancellationToken = default);
}

/// <summary>The folder the app itself runs from, which the work may not be kept in.</summary>
public interface IAppInstallLocation
{
    public string AppDirectory { get; }
}

/// <summary>The app folder of the running process.</summary>
public sealed class AppContextInstallLocation : IAppInstallLocation
{
    public string AppDirectory => AppContext.BaseDirectory;
}

/// <summary>The three ways the work can run, as the person reads them (<see cref="MachineSetupChoices"/>).</summary>
public enum MachineSetupChoiceKind
{
    LocalTraining,
    CloudOnly,
    Both,
}

/// <summary>How a tools install ended: success, or the error and the install record's path.</summary>
public sealed record RuntimeInstallOutcome(bool Succeeded, string? Error, string? RecordPath);
