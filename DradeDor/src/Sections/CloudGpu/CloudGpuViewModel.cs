/*
 * The Cloud GPU screen: Calletec Cloud switched on or off, the sign-in strip, the credits card
 * (allowance, held credits, buy-credits checkout link), the account card and the job tiers; and,
 * for a rented card on the owner's own RunPod account, the setup steps, the setup check and the
 * run-place choice. Every service is optional: a screen without the Calletec Cloud services shows
 * none of them. Changes from the stores arrive through their events and are raised as one refresh
 * of every bound flag.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Controls;
using DradeDor.Diagnostics;
using DradeDor.Licensing;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu.Views;
using DradeDor.Sections.Settings;
using DradeDor.Wizard;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.RunPod;

namespace DradeDor.Sections.CloudGpu;

/// <summary>Whether Calletec Cloud answered the last time it was asked.</summary>
public enum CloudGpuAvailability
{
    Unknown,
    Available,
    NotAvailable,
}

/// <summary>The Cloud GPU screen.</summary>
public sealed partial class CloudGpuViewModel : ObservableObject
{
    public const string NotAvailableText =
        "Calletec Cloud did not answer. Your jobs run on this computer until it does. Try again later.";

    private readonly ReadingModeViewModel _reading;
    private readonly IProviderKeyStore? _keys;
    private readonly ILinkLauncher? _links;
    private readonly RentedEndpointSetup? _endpointSetup;
    private readonly ICloudStorageChoiceStore? _storage;
    private readonly IUiDispatcher? _dispatcher;
    private readonly INoticeBox? _notice;
    private readonly RunPodCredit? _credit;
    private readonly ICalletecCloudTierCatalog? _tierCatalog;
    private readonly ICalletecCloudOptInStore? _optInStore;
    private readonly ICalletecTrainingSetupChoice? _setupChoice;
    private readonly ICalletecCloudAllowance? _allowance;
    private readonly ICalletecCloudJobStarter? _jobStarter;
    private readonly bool _offersOwnAccount;
    private readonly ICalletecCloudSession? _session;
    private readonly ITechnicalRecord? _technicalRecord;
    private readonly ICalletecCloudCreditCheckout? _checkout;
    private readonly CloudHomeRegionSource? _homeRegion;

    [ObservableProperty]
    private CloudGpuAvailability _cloudAvailability;

    [ObservableProperty]
    private string? _buyCreditsOutcomeMessage;

    [ObservableProperty]
    private MessageSeverity _buyCreditsOutcomeSeverity;

    [ObservableProperty]
    private string? _setupCheckLine;

    public CloudGpuViewModel(
        ReadingModeViewModel reading,
        IProviderKeyStore? keys,
        ILinkLauncher? links,
        RentedEndpointSetup? endpointSetup,
        ICloudStorageChoiceStore? storage,
        IGpuCatalogueFeed? gpuCatalogue,
        IWizardProjectDraft? draft,
        IRentedGpuChoiceStore? rentedGpu,
        IRunState? runState,
        IUiDispatcher? dispatcher,
        IDataCenterCatalogueFeed? dataCentres,
        RentedCardPlacementReading? placement,
        IRentedRunStores? runStores,
        IRentedRunStoreOwnership? runStoreOwnership,
        IS3ApiPresence? s3Hosts,
        IRunPlaceChoiceStore? places,
        IRenderSessionSettingsStore? renderSettings,
        IRenderSessionStore? renderSessions,
        StandingStoreSwitch? standingStore,
        TimeProvider? clock,
        ICloudGpuProviderChoiceStore? providerChoice,
        INoticeBox? notice,
        RunPodCredit? credit,
        ICalletecCloudTierCatalog? tierCatalog,
        ICalletecCloudCapabilityCatalog? capabilities,
        ICalletecCloudOptInStore? optIn,
        ICalletecTrainingSetupChoice? setupChoice,
        ICalletecCloudTierSelectionStore? tierSelection,
        ICalletecCloudAllowance? allowance,
        ICalletecCloudJobStarter? jobStarter,
        bool offersOwnAccount,
        ICalletecCloudTrainLaneStore? trainLane,
        ICalletecCloudTrainLaneQuoter? trainQuote,
        ICalletecCloudSession? session,
        ITechnicalRecord? technicalRecord,
        ICalletecCloudCreditCheckout? checkout,
        ICalletecCloudStartFailureLog? startFailures,
        CloudHomeRegionSource? homeRegion,
        ICalletecCloudJobJournal? cloudJobs = null)
    {
        ArgumentNullException.ThrowIfNull(reading);
        _reading = reading;
        _keys = keys;
        _links = links;
        _endpointSetup = endpointSetup;
        _storage = storage;
        _dispatcher = dispatcher;
        _notice = notice;
        _credit = credit;
        _tierCatalog = tierCatalog;
        _optInStore = optIn;
        _setupChoice = setupChoice;
        _allowance = allowance;
        _jobStarter = jobStarter;
        _offersOwnAccount = offersOwnAccount;
        _session = session;
        _technicalRecord = technicalRecord;
        _checkout = checkout;
        _homeRegion = homeRegion;

        if (optIn is not null)
        {
            CalletecCloudOptIn = new CalletecCloudOptInViewModel(optIn, allowance, homeRegion, dispatcher);
            CalletecCloudOptIn.Changed += (_, _) => OnCalletecCloudSwitched();
            CalletecCloudOptIn.PropertyChanged += OnOptInPropertyChanged;
        }
        if (session is not null && dispatcher is not null)
        {
            Account = new CalletecCloudSignInStrip(session, dispatcher, technicalRecord);
            session.Changed += (_, _) => Post(OnSignInChanged);
        }
        if (tierCatalog is not null)
            Tiers = new CalletecCloudTierPickerViewModel(tierCatalog, tierSelection, dispatcher);
        if (providerChoice is not null)
            ProviderChoice = new CloudGpuProviderChoiceViewModel(providerChoice, RefreshAll, notice);
        if (places is not null)
            RunPlaceChoice = new RunPlaceChoiceViewModel(places);
        if (credit is not null)
            credit.Changed += (_, _) => OnPropertyChanged(nameof(RunPodCredit));
        // A job taken up or ended moves credits between held and spent: the allowance is read again.
        if (cloudJobs is not null)
            cloudJobs.Changed += (_, _) => Post(() => { if (IsSignedIn) _ = CalletecCloudOptIn?.RefreshAllowanceAsync(); });
        // Built when the tab first opens: a Calletec Cloud already on is asked at once.
        if (IsCalletecCloudOn)
            _ = RefreshCalletecCloudAsync();
    }

    // --- Calletec Cloud -------------------------------------------------------------------------

    /// <summary>The Calletec Cloud switch and account facts, or null when the service is absent.</summary>
    public CalletecCloudOptInViewModel? CalletecCloudOptIn { get; }

    /// <summary>The e-mail sign-in strip, or null when there is no session.</summary>
    public CalletecCloudSignInStrip? Account { get; }

    /// <summary>The job tiers, or null when no tier catalogue is registered.</summary>
    public CalletecCloudTierPickerViewModel? Tiers { get; }

    /// <summary>Whether the Calletec Cloud services are registered at all.</summary>
    public bool IsCalletecCloudConfigured => CalletecCloudOptIn is not null && _session is not null;

    public bool OffersCalletecCloud => IsCalletecCloudConfigured;

    /// <summary>Whether the screen has anything to offer here: a rented card on the owner's own account, or Calletec Cloud.</summary>
    public bool IsAvailable => _offersOwnAccount || OffersCalletecCloud;

    public bool UsesCalletecCloudBranding => OffersCalletecCloud;

    public bool IsCalletecCloudProvider => OffersCalletecCloud;

    public bool IsCalletecCloudOn => IsCalletecCloudConfigured && CalletecCloudOptIn!.IsOptedIn;

    public bool IsCalletecCloudOnForOwner => IsCalletecCloudOn;

    public bool IsSignedIn => _session?.IsSignedIn ?? false;

    public bool ShowCalletecCloudSignIn => IsCalletecCloudOn && !IsSignedIn;

    public bool ShowsCalletecCloudSignIn => ShowCalletecCloudSignIn;

    public bool ShowsCalletecCloudSignedIn => IsCalletecCloudOn && IsSignedIn;

    public bool IsCalletecCloudNotAvailable => IsCalletecCloudOn && CloudAvailability == CloudGpuAvailability.NotAvailable;

    public bool ShowsCalletecCloudNotAvailable => IsCalletecCloudNotAvailable;

    public string CalletecCloudNotAvailableText => NotAvailableText;

    public bool CanTurnOnCalletecCloud => IsCalletecCloudConfigured && !IsCalletecCloudOn;

    public bool TurnOnIsPrimary => CanTurnOnCalletecCloud;

    public bool CanTurnOffCalletecCloud => IsCalletecCloudOn;

    public bool ShowTurnOffCalletecCloud => IsCalletecCloudOn;

    public bool ShowCalletecCloudCards => OffersCalletecCloud && !IsCalletecCloudNotAvailable;

    public string AccountStateOffText => IsCalletecCloudConfigured ? "Off" : "Not offered on this computer";

    public string? AccountLine => Account?.SignedInLine;

    public bool ShowTiers => IsCalletecCloudOn && IsSignedIn && Tiers is not null;

    public bool ShowIntro => true;

    public string IntroLine => OffersCalletecCloud
        ? "Calletec Cloud trains likenesses and makes scenes on Calletec's cards, for when this computer can't or you would rather it didn't."
        : "This computer does the work. Calletec Cloud is not offered on it.";

    /// <summary>The explainer for a card rented on the owner's own account, shown only where that is offered.</summary>
    public bool ShowPlatformExplainer => _offersOwnAccount && ProviderChoice is not null;

    public CloudGpuProviderChoiceViewModel? ProviderChoice { get; }

    public bool ShowStatus => _offersOwnAccount && IsConfigured;

    /// <summary>No Calletec Cloud run is followed from this screen; its readout stays empty.</summary>
    public string? CloudRunReadout => null;

    public bool ShowCloudRunReadout => false;

    public bool ShowCloudRunReadoutSignedOut => false;

    // --- Title status -----------------------------------------------------------------------------

    /// <summary>Calletec Cloud's standing in one word, as the screen's title shows it.</summary>
    public string StatusAutomationName =>
        !IsCalletecCloudOn ? "Off"
        : IsCalletecCloudNotAvailable ? "Not available"
        : !IsSignedIn ? "Signed out"
        : "On";

    /// <summary>On, signed in and answering.</summary>
    public bool DotGood => IsCalletecCloudOn && IsSignedIn && !IsCalletecCloudNotAvailable;

    /// <summary>On, but signed out or not answering.</summary>
    public bool DotWarn => IsCalletecCloudOn && !DotGood;

    public bool WordGood => DotGood;

    /// <summary>Off: the dot and the word stay quiet.</summary>
    public bool Quiet => !IsCalletecCloudOn;

    // --- Credits ------------------------------------------------------------------------------------

    /// <summary>The credit as the card draws it.</summary>
    public CloudGpuCreditPicture Credit => CloudGpuCreditPicture.ForCalletecCloudCredits(
        IsSignedIn ? CalletecCloudOptIn?.AllowanceSnapshot?.AvailableCredits : null,
        CalletecCloudOptIn?.AllowanceFailed ?? false,
        CalletecCloudOptIn?.AllowanceSettled ?? false);

    public bool ShowCreditFigure => IsSignedIn && CalletecCloudOptIn?.AllowanceSnapshot is not null;

    public string CreditWord => CalletecCloudOptIn?.AllowanceSnapshot?.AvailableCredits == 1m ? "credit" : "credits";

    public string? TrainingLine => null;

    public bool ShowTrainingLine => false;

    public string? HeldLine => CalletecCloudOptIn?.AllowanceSnapshot is { ReservedCredits: > 0 } snapshot
        ? $"{snapshot.ReservedCredits:0.##} {(snapshot.ReservedCredits == 1m ? "credit is" : "credits are")} held for a job in progress."
        : null;

    public bool ShowHeldLine => IsSignedIn && HeldLine is not null;

    public bool CanBuyCredits => IsSignedIn && _checkout is not null && _links is not null;

    public bool BuyCreditsIsPrimary => CanBuyCredits && CalletecCloudOptIn?.AllowanceSnapshot is { AvailableCredits: <= 0 };

    public bool ShowCreditsActions => IsSignedIn && (CanBuyCredits || Credit.CanRetry);

    public bool ShowBuyCreditsOutcome => !string.IsNullOrEmpty(BuyCreditsOutcomeMessage);

    partial void OnBuyCreditsOutcomeMessageChanged(string? value) => OnPropertyChanged(nameof(ShowBuyCreditsOutcome));

    partial void OnCloudAvailabilityChanged(CloudGpuAvailability value) => RefreshAll();

    [RelayCommand]
    private void TurnOnCalletecCloud()
    {
        CalletecCloudOptIn?.TurnOnCommand.Execute(null);
        _ = RefreshCalletecCloudAsync();
    }

    [RelayCommand]
    private void TurnOffCalletecCloud() => CalletecCloudOptIn?.TurnOffCommand.Execute(null);

    /// <summary>
    /// Opens the Calletec Cloud checkout in the browser. Paying happens there; the credits show here
    /// once Calletec Cloud reports them.
    /// </summary>
    [RelayCommand]
    private async Task BuyCreditsAsync()
    {
        if (_checkout is null || _links is null)
            return;
        try
        {
            var page = await _checkout.StartAsync().ConfigureAwait(true);
            if (_links.TryOpen(page))
            {
                BuyCreditsOutcomeSeverity = MessageSeverity.Information;
                BuyCreditsOutcomeMessage = "The checkout opened in your browser. Your credits show here once Calletec Cloud has them.";
            }
            else
            {
                BuyCreditsOutcomeSeverity = MessageSeverity.Caution;
                BuyCreditsOutcomeMessage = $"The browser did not open. The checkout is at {page}.";
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _technicalRecord?.Write("calletec-cloud-checkout", [ex.GetType().FullName ?? ex.GetType().Name, ex.Message]);
            BuyCreditsOutcomeSeverity = MessageSeverity.Error;
            BuyCreditsOutcomeMessage = "Calletec Cloud did not open a checkout. Nothing was charged. Try again later.";
        }
    }

    [RelayCommand]
    private Task RetryCreditAsync() => CalletecCloudOptIn?.RefreshAllowanceAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Asks Calletec Cloud again: whether it answers (its tiers), the allowance and the home region.
    /// </summary>
    public async Task RefreshCalletecCloudAsync()
    {
        if (!IsCalletecCloudConfigured)
            return;
        var refreshes = new List<Task>();
        if (CalletecCloudOptIn is not null && IsSignedIn)
            refreshes.Add(CalletecCloudOptIn.RefreshAllowanceAsync());
        if (_homeRegion is not null && IsSignedIn)
            refreshes.Add(_homeRegion.RefreshAsync());
        if (_tierCatalog is not null)
        {
            try
            {
                await (Tiers?.LoadAsync() ?? _tierCatalog.GetTiersAsync()).ConfigureAwait(true);
                Post(() => CloudAvailability = Tiers is { Tiers.Count: 0, ReadLine: not null }
                    ? CloudGpuAvailability.NotAvailable
                    : CloudGpuAvailability.Available);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Post(() => CloudAvailability = CloudGpuAvailability.NotAvailable);
            }
        }
        await Task.WhenAll(refreshes).ConfigureAwait(true);
        Post(RefreshAll);
    }

    /// <summary>
    /// Whether the account is read as holding no credits: the allowance is read again first, and a
    /// read that fails says nothing either way.
    /// </summary>
    public async Task<bool> ReadsNoCalletecCloudCreditsAsync()
    {
        if (CalletecCloudOptIn is null)
            return false;
        await CalletecCloudOptIn.RefreshAllowanceAsync().ConfigureAwait(true);
        return CalletecCloudOptIn.AllowanceSnapshot is { AvailableCredits: <= 0 };
    }

    /// <summary>
    /// Starts a Calletec Cloud training from the quoted request, carrying the owner's upload
    /// acceptance and the saved local request the service files its results against. A start the
    /// service refuses throws with its words; one it does not answer is logged and comes back null.
    /// </summary>
    public async Task<CalletecCloudJobStartResult?> TryStartCalletecCloudTrainJobAsync(
        CalletecCloudJobStartRequest quoted,
        CalletecCloudUploadAcceptance? acceptance,
        Calletec.Infrastructure.Jobs.JobRequest? saved,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(quoted);
        if (_jobStarter is null)
            return null;
        var request = new CalletecCloudJobStartRequest
        {
            Kind = quoted.Kind,
            TierId = quoted.TierId ?? Tiers?.SelectedTierId,
            Input = quoted.Input,
            Placement = quoted.Placement,
            ArtifactsFor = saved ?? quoted.ArtifactsFor,
            Lane = quoted.Lane,
            UploadAcceptance = acceptance ?? quoted.UploadAcceptance,
        };
        var started = await _jobStarter.TryStartAsync(request, cancellationToken).ConfigureAwait(true);
        _ = CalletecCloudOptIn?.RefreshAllowanceAsync(CancellationToken.None);
        return started;
    }

    /// <summary>Raised by the New likeness screen when where it trains changed.</summary>
    public void NotifyTrainingSetupChoiceChanged()
    {
        OnPropertyChanged(nameof(RentedRouteTrains));
        OnPropertyChanged(nameof(IsCalletecCloudOnForOwner));
    }

    // --- A card on the owner's own RunPod account -------------------------------------------------

    /// <summary>Whether the owner's RunPod setup passed its check.</summary>
    public bool IsConfigured => _keys is not null && RunPodSetupWizard.IsConfigured(_keys, _storage);

    /// <summary>Whether a training may go to a card rented on the owner's account.</summary>
    public bool RentedRouteTrains => IsConfigured && _setupChoice?.Mode is not CalletecTrainingSetupMode.CloudOnly;

    /// <summary>The RunPod credit reader, or null without the account API.</summary>
    public RunPodCredit? RunPodCredit => _credit;

    /// <summary>The steps of the RunPod setup, in order, as the key store stands.</summary>
    public IReadOnlyList<RunPodWizardStepViewModel> RunPodWizardSteps =>
        _keys is null ? [] : RunPodSetupWizard.Build(_keys, _storage);

    /// <summary>Where a rented run may go, or null without a place store.</summary>
    public RunPlaceChoiceViewModel? RunPlaceChoice { get; }

    /// <summary>Opens a setup step's page, or runs the setup check for the step that has none.</summary>
    [RelayCommand]
    private async Task RunWizardStepAsync(object? step)
    {
        if (step is RunPodWizardStepViewModel { LinkUrl: { } url } && Uri.TryCreate(url, UriKind.Absolute, out var page))
        {
            _links?.TryOpen(page);
            return;
        }
        await CheckSetupAsync().ConfigureAwait(true);
    }

    /// <summary>Checks the RunPod setup: the endpoints a rented run uses are created or found.</summary>
    public async Task CheckSetupAsync(CancellationToken cancellationToken = default)
    {
        if (_endpointSetup is null)
            return;
        try
        {
            var readiness = await _endpointSetup.CheckAsync(cancellationToken).ConfigureAwait(true);
            SetupCheckLine = RentedEndpointSetup.Sentence(readiness);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            SetupCheckLine = RentedRefusalCopy.For(ex, null)?.Shown ?? "The setup could not be checked. A later attempt may succeed.";
        }
        OnPropertyChanged(nameof(IsConfigured));
        OnPropertyChanged(nameof(RentedRouteTrains));
        OnPropertyChanged(nameof(RunPodWizardSteps));
        OnPropertyChanged(nameof(ShowStatus));
    }

    // --- Change ----------------------------------------------------------------------------------

    private void OnCalletecCloudSwitched()
    {
        RefreshAll();
        if (IsCalletecCloudOn)
            _ = RefreshCalletecCloudAsync();
    }

    private void OnSignInChanged()
    {
        RefreshAll();
        if (IsSignedIn)
            _ = RefreshCalletecCloudAsync();
    }

    private void OnOptInPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CalletecCloudOptInViewModel.AllowanceSnapshot)
            or nameof(CalletecCloudOptInViewModel.AllowanceFailed)
            or nameof(CalletecCloudOptInViewModel.AllowanceSettled))
        {
            OnPropertyChanged(nameof(Credit));
            OnPropertyChanged(nameof(ShowCreditFigure));
            OnPropertyChanged(nameof(CreditWord));
            OnPropertyChanged(nameof(HeldLine));
            OnPropertyChanged(nameof(ShowHeldLine));
            OnPropertyChanged(nameof(BuyCreditsIsPrimary));
            OnPropertyChanged(nameof(ShowCreditsActions));
        }
    }

    private void RefreshAll() => OnPropertyChanged(string.Empty);

    private void Post(Action action)
    {
        if (_dispatcher is null || _dispatcher.CheckAccess())
            action();
        else
            _dispatcher.Post(action);
    }
}
