/*
 * The About tab: which copy this is, the update route (check, download with progress, install and
 * restart) through the update coordinator, the licences and notices the copy carries, and the way
 * to write to us. The coordinator proves an offered release before it may install; this view model
 * only reports what it says. A copy that cannot update itself (no feed set, or not installed by the
 * installer) offers the installer's page instead.
 */
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Licensing;
using DradeDor.Update;

namespace DradeDor.Sections.About;

/// <summary>Where the update route stands.</summary>
public enum AboutUpdateState
{
    /// <summary>No check has been made yet.</summary>
    NotChecked,
    /// <summary>A check is under way.</summary>
    Checking,
    /// <summary>Nothing newer is out.</summary>
    UpToDate,
    /// <summary>A newer release is offered.</summary>
    Offered,
    /// <summary>The offered release is downloading.</summary>
    Downloading,
    /// <summary>This copy cannot check: no feed is set, or the installer did not install it.</summary>
    CannotCheck,
}

/// <summary>The About tab.</summary>
public sealed partial class AboutViewModel : ObservableObject
{
    internal const string SupportAddress = "support@help.example";
    internal const string UpToDateCopy = "Calletec is up to date.";
    internal const string UnreachableCopy = "The update feed could not be reached. Check the connection and try again.";
    internal const string InstallFailedCopy = "The update did not install. This copy is unchanged.";
    internal const string CannotCheckCopy = "This copy does not update itself. Get the installer to move to the newest Calletec.";

    private readonly UpdateCoordinator? _updates;
    private readonly ILicenceTextSource _licences;
    private readonly ILinkLauncher? _links;
    private readonly UpdateFeedOptions? _feed;
    private CancellationTokenSource? _download;

    public AboutViewModel(
        ILicenceTextSource licences,
        UpdateCoordinator? updates = null,
        ILinkLauncher? links = null,
        UpdateFeedOptions? feed = null)
    {
        ArgumentNullException.ThrowIfNull(licences);
        _licences = licences;
        _updates = updates;
        _links = links;
        _feed = feed;
        CurrentVersion = VersionOf(typeof(AboutViewModel).Assembly);
        UpdateState = _updates is { IsSupported: true } ? AboutUpdateState.NotChecked : AboutUpdateState.CannotCheck;
    }

    public string ProductName => "Calletec";

    public string CurrentVersion { get; }

    public string CurrentVersionCaption => "This copy";

    public string ThisCopyTipHeading => "This copy";

    public string ThisCopyTipLine => $"Calletec {CurrentVersion} runs on this computer.";

    public string? ThisCopyTipQuiet => CanGetInstaller ? CannotCheckCopy : null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpdateOffered), nameof(IsDownloading), nameof(CanCheck), nameof(CanInstall),
        nameof(CanGetInstaller), nameof(CheckButtonText), nameof(UpdateTitle), nameof(UpdateSubtitle), nameof(ThisCopyTipQuiet))]
    public partial AboutUpdateState UpdateState { get; private set; }

    public bool IsUpdateOffered => UpdateState is AboutUpdateState.Offered or AboutUpdateState.Downloading;

    public bool IsDownloading => UpdateState == AboutUpdateState.Downloading;

    public bool CanCheck => UpdateState is AboutUpdateState.NotChecked or AboutUpdateState.UpToDate or AboutUpdateState.Offered;

    public bool CanInstall => UpdateState == AboutUpdateState.Offered && (_updates?.InstallAvailability.IsAvailable ?? false);

    public bool CanGetInstaller => UpdateState == AboutUpdateState.CannotCheck && _feed is { IsConfigured: true };

    public string CheckButtonText => UpdateState == AboutUpdateState.NotChecked ? "Check for updates" : "Check again";

    public string UpdateTitle => UpdateState switch
    {
        AboutUpdateState.Checking => "Checking for updates…",
        AboutUpdateState.UpToDate => UpToDateCopy,
        AboutUpdateState.Offered => CanInstall ? "An update is ready" : "The update was refused",
        AboutUpdateState.Downloading => "Downloading the update",
        AboutUpdateState.CannotCheck => "Updates",
        _ => "Updates",
    };

    public string UpdateSubtitle => UpdateState switch
    {
        AboutUpdateState.Offered => _updates?.InstallAvailability.Reason ?? "Calletec restarts to finish it.",
        AboutUpdateState.Downloading => "Calletec restarts when it is in.",
        AboutUpdateState.CannotCheck => CannotCheckCopy,
        _ => $"This copy is {CurrentVersion}.",
    };

    public string? OfferedVersion => IsUpdateOffered ? "Newer" : null;

    public string OfferedVersionCaption => "Offered";

    public string OfferedVersionTipHeading => "The offered release";

    public string? OfferedVersionTipLine => IsUpdateOffered ? _updates?.InstallAvailability.Reason ?? "Proved genuine, ready to install." : null;

    /// <summary>How far the download is, 0 to 100.</summary>
    [ObservableProperty]
    public partial int DownloadPercent { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdateFailure))]
    public partial string? UpdateFailure { get; private set; }

    public bool HasUpdateFailure => UpdateFailure is not null;

    [ObservableProperty]
    public partial bool IsSellingExpanded { get; set; }

    [ObservableProperty]
    public partial bool IsLicencesExpanded { get; set; }

    public IReadOnlyList<string> FontNames => _licences.FontNames;

    public string FontLicenceText => _licences.FontLicenceText;

    public IReadOnlyList<ThirdPartyNotice> ThirdPartyNotices => _licences.Notices;

    public bool HasLicencesFolder => _licences.LicencesFolder is not null && _links is not null;

    /// <summary>Asks the feed for a newer release; the coordinator proves what it offers.</summary>
    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        if (_updates is null || !CanCheck) return;
        UpdateFailure = null;
        UpdateState = AboutUpdateState.Checking;
        var outcome = await _updates.CheckOnDemandAsync(CancellationToken.None).ConfigureAwait(true);
        UpdateState = outcome switch
        {
            UpdateCheckOutcome.UpToDate => AboutUpdateState.UpToDate,
            UpdateCheckOutcome.Offered => AboutUpdateState.Offered,
            UpdateCheckOutcome.NotSupported => AboutUpdateState.CannotCheck,
            _ => AboutUpdateState.NotChecked,
        };
        if (outcome == UpdateCheckOutcome.Unreachable) UpdateFailure = UnreachableCopy;
    }

    /// <summary>Downloads the offered release and restarts into it.</summary>
    [RelayCommand]
    private async Task InstallAndRestartAsync()
    {
        if (_updates is null || !CanInstall) return;
        UpdateFailure = null;
        DownloadPercent = 0;
        UpdateState = AboutUpdateState.Downloading;
        _download = new CancellationTokenSource();
        bool installed;
        try
        {
            installed = await _updates.InstallOfferedAsync(new Progress<int>(percent => DownloadPercent = percent), _download.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            installed = false;
        }
        finally
        {
            _download.Dispose();
            _download = null;
        }
        if (!installed)
        {
            UpdateState = AboutUpdateState.Offered;
            UpdateFailure ??= InstallFailedCopy;
        }
    }

    [RelayCommand]
    private void CancelUpdate() => _download?.Cancel();

    [RelayCommand]
    private void GetInstaller()
    {
        if (_feed?.FeedUrl is { } url && Uri.TryCreate(url, UriKind.Absolute, out var page)) _links?.TryOpen(page);
    }

    [RelayCommand]
    private void ShowLicencesFolder()
    {
        if (_licences.LicencesFolder is { } folder) _links?.TryOpen(new Uri(folder));
    }

    [RelayCommand]
    private void WriteToUs() => _links?.TryOpen(new Uri("mailto:" + SupportAddress));

    /// <summary>The version the build stamped, without its source suffix.</summary>
    private static string VersionOf(Assembly assembly)
    {
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? assembly.GetName().Version?.ToString()
                      ?? "0.0.0";
        var plus = version.IndexOf('+', StringComparison.Ordinal);
        return plus < 0 ? version : version[..plus];
    }
}
