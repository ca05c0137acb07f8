/*
 * The answers Settings gives about Calletec Cloud as a place for the work: whether Cloud Only and
 * Both are offered, whether a sign-in is needed first, whether the cloud has answered, and the one
 * reason shown where it will not start. The cloud's tier catalogue is asked once it is there and
 * the session is signed in (or there is no session); an empty catalogue or a failed read is "not
 * available". A rented card on the owner's own account trains for Cloud Only whatever the cloud
 * says. Without a catalogue there is no Calletec Cloud to ask: the shared Ungated answers hold
 * nothing back for a read and offer only the rented route.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Controls;
using DradeDor.Diagnostics;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Cloud;

namespace DradeDor.Sections.Settings;

/// <summary>What Settings shows of Calletec Cloud as one value.</summary>
public enum CalletecCloudAvailabilityAnswer
{
    /// <summary>No Calletec Cloud here and no rented card.</summary>
    NotOffered,
    /// <summary>A sign-in comes first.</summary>
    NeedsSignIn,
    /// <summary>The cloud has not answered yet.</summary>
    NotRead,
    /// <summary>The cloud answered with no tier, or did not answer.</summary>
    NotAvailable,
    /// <summary>The work can go to the cloud.</summary>
    Available,
}

/// <summary>The Calletec Cloud answers Settings gives.</summary>
public sealed class CalletecCloudAnswerAvailability : ObservableObject
{
    private readonly ICalletecCloudTierCatalog? _catalog;
    private readonly IUiDispatcher? _dispatcher;
    private readonly ICalletecCloudSession? _session;
    private readonly ITechnicalRecord? _record;
    private bool _reading;
    private bool? _hasTiers;

    /// <summary>The answers where there is no Calletec Cloud to ask.</summary>
    public static CalletecCloudAnswerAvailability Ungated { get; } = new(null, null, null, null);

    private CalletecCloudAnswerAvailability(ICalletecCloudTierCatalog? catalog, IUiDispatcher? dispatcher,
        ICalletecCloudSession? session, ITechnicalRecord? record)
    {
        _catalog = catalog;
        _dispatcher = dispatcher;
        _session = session;
        _record = record;
        if (session is not null && dispatcher is not null)
            SignIn = new CalletecCloudSignInStrip(session, dispatcher, record, SyncWithSession);
    }

    /// <summary>The answers read from the cloud's tier catalogue; Ungated without one.</summary>
    public static CalletecCloudAnswerAvailability FromCatalog(ICalletecCloudTierCatalog? catalog, IUiDispatcher dispatcher,
        ICalletecCloudSession? session = null, ITechnicalRecord? record = null, INoticeBox? notice = null)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        if (catalog is null)
            return Ungated;
        var answers = new CalletecCloudAnswerAvailability(catalog, dispatcher, session, record);
        answers.SyncWithSession();
        return answers;
    }

    /// <summary>The sign-in strip, where there is a session to sign in to.</summary>
    public CalletecCloudSignInStrip? SignIn { get; }

    /// <summary>Whether a sign-in is needed before the cloud can be asked.</summary>
    public bool NeedsSignIn => _catalog is not null && _session is { IsSignedIn: false };

    /// <summary>Whether the cloud's answer is in (always, where there is no cloud to ask).</summary>
    public bool AvailabilityRead => _catalog is null || _hasTiers is not null;

    /// <summary>Whether the sign-in strip is offered.</summary>
    public bool OffersSignIn => SignIn is not null && NeedsSignIn;

    /// <summary>Whether the cloud is there and has not said no.</summary>
    private bool CloudMayRun => _catalog is not null && _hasTiers is not false;

    /// <summary>Whether Cloud Only is offered: the cloud, or a rented card that trains.</summary>
    public bool OffersCloudOnly(bool rentedRouteTrains) => rentedRouteTrains || CloudMayRun;

    /// <summary>Whether Both is offered, as far as the cloud goes.</summary>
    public bool OffersBoth => CloudMayRun;

    /// <summary>The reason Calletec Cloud will not start here, or null.</summary>
    public string? UnavailableReason(bool rentedRouteTrains) =>
        !rentedRouteTrains && _catalog is not null && _hasTiers is false ? CloudGpuViewModel.NotAvailableText : null;

    /// <summary>Whether that reason is shown.</summary>
    public bool ShowsUnavailableReason(bool rentedRouteTrains) => UnavailableReason(rentedRouteTrains) is not null;

    /// <summary>The Calletec Cloud card's tag, or null where the cloud is not available here.</summary>
    public string? CloudTag => _hasTiers is true && OperatingSystem.IsLinux() ? "Recommended on Linux" : null;

    /// <summary>The standing as one value.</summary>
    public CalletecCloudAvailabilityAnswer Answer(bool rentedRouteTrains) =>
        rentedRouteTrains ? CalletecCloudAvailabilityAnswer.Available
        : _catalog is null ? CalletecCloudAvailabilityAnswer.NotOffered
        : NeedsSignIn ? CalletecCloudAvailabilityAnswer.NeedsSignIn
        : _hasTiers switch
        {
            null => CalletecCloudAvailabilityAnswer.NotRead,
            true => CalletecCloudAvailabilityAnswer.Available,
            false => CalletecCloudAvailabilityAnswer.NotAvailable,
        };

    /// <summary>Follows the session: asks the cloud once signed in, and raises the answers.</summary>
    public void SyncWithSession()
    {
        if (_catalog is null)
            return;
        OnPropertyChanged(nameof(NeedsSignIn));
        OnPropertyChanged(nameof(OffersSignIn));
        if (!NeedsSignIn && _hasTiers is null && !_reading)
            _ = ReadAsync(_catalog);
    }

    private async Task ReadAsync(ICalletecCloudTierCatalog catalog)
    {
        _reading = true;
        bool hasTiers;
        try
        {
            hasTiers = (await catalog.GetTiersAsync().ConfigureAwait(false)).Count > 0;
        }
        catch (Exception ex)
        {
            hasTiers = false;
            _record?.Write("calletec-cloud-availability", [ex.GetType().FullName ?? ex.GetType().Name, ex.Message]);
        }
        _dispatcher!.Post(() =>
        {
            _reading = false;
            _hasTiers = hasTiers;
            OnPropertyChanged(nameof(AvailabilityRead));
            OnPropertyChanged(nameof(OffersBoth));
            OnPropertyChanged(nameof(CloudTag));
        });
    }
}
