/*
 * The download and install seams whose implementations live in this folder: a row of the model
 * list (a file, DownloadArtifactRow, or a part made of files, DownloadPartRow) and the states a row
 * passes through, the staging probe that says where a file goes and how much of it is on disk, the
 * vendored artifacts shipped beside the app, and the shared photograph-tools install state.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calletec.Infrastructure.Models;
using DradeDor.Sections.Settings;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>Where one model row stands.</summary>
public enum DownloadRowState
{
    /// <summary>Not yet compared with what is on disk.</summary>
    NotChecked,
    /// <summary>Being compared with what is on disk.</summary>
    Checking,
    /// <summary>Missing and waiting its turn.</summary>
    Pending,
    Downloading,
    /// <summary>The connection dropped; the transfer is trying again.</summary>
    Reconnecting,
    Paused,
    Done,
    /// <summary>Shipped with the app and verified in place.</summary>
    Vendored,
    /// <summary>Meant to ship with the app, but not found or not verified.</summary>
    VendoredMissing,
    Failed,
    /// <summary>Held by something outside the transfer (room, a refused folder).</summary>
    Blocked,
    /// <summary>Not needed where training runs.</summary>
    ExcludedFromThisMachine,
    /// <summary>Fetched by the rented machine, not here.</summary>
    OnTheRentedMachine,
}

/// <summary>A row of the model list: one file, or a part made of files.</summary>
public interface IDownloadListRow : INotifyPropertyChanged
{
    public string Id { get; }

    public string Name { get; }

    public DownloadRowState State { get; }

    /// <summary>The files this row stands for.</summary>
    public IReadOnlyList<DownloadArtifactRow> Files { get; }

    public bool IsComplete { get; }

    public string? Caption { get; }

    public bool CaptionIsError { get; }

    public SetupTip Tip { get; }

    public double Percent { get; }

    public bool ShowsBar { get; }

    public string? Figure { get; }

    public bool ShowsFigure { get; }

    public bool IsLive { get; }

    public bool IsHere { get; }

    public bool IsFailed { get; }

    public bool IsWaiting { get; }

    public bool ShowsFetchAgain { get; }

    public bool ShowsResume { get; }

    /// <summary>The bytes on disk so far; a part sums its files instead.</summary>
    public long BytesDone => 0;

    /// <summary>The time left in words; a part says none of its own.</summary>
    public string? EtaText => null;
}

/// <summary>Where a model file goes under a models folder, and how much of it is already there.</summary>
public interface IDownloadStagingProbe
{
    public string DestinationFor(string modelsRoot, ModelArtifactDescriptor artifact);

    public long StagedBytes(string modelsRoot, ModelArtifactDescriptor artifact);
}

/// <summary>The files that ship beside the app rather than download.</summary>
public interface IVendoredArtifacts
{
    /// <summary>The shipped file for <paramref name="artifact"/>; null when it is not shipped here.</summary>
    public string? PathFor(ModelArtifactDescriptor artifact);
}

/// <summary>The one photograph-tools install both Settings and the wizard read.</summary>
public interface IPhotographToolsInstall : INotifyPropertyChanged
{
    public bool IsRunning { get; }

    public string? Message { get; }

    public RuntimeRepairLive? Live { get; }

    public void Start(RuntimeRepairLive live);

    public void Begin(RuntimeRepairLive live, Action endWork);

    public void Update(RuntimeRepairLive live);

    public void Finish();
}

/// <summary>Chooses where the models are kept: in the data folder or a folder of the person's own.</summary>
public interface IModelsLocation
{
    public string? Current { get; }

    public bool IsElsewhere { get; }

    public ModelsLocationResult Choose(string folder);

    public Task<ModelsLocationResult?> ChooseAsync(CancellationToken cancellationToken = default);

    public ModelsLocationResult UseDataRoot();
}
