/*
 * Whether the Calletec Cloud answers (Cloud Only, Both) may be offered where work runs is chosen:
 * the tier catalogue is read once the session allows it, a catalogue that lists no tier or does
 * not answer makes the cloud unavailable (unless the rented route trains), and a signed-out
 * session needs the sign-in strip first. Without a catalogue nothing gates the answers: Ungated.
 */
using System.ComponentModel;
using System.Globalization;
using DradeDor.Controls;
using DradeDor.Diagnostics;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Cloud;

namespace DradeDor.Sections.Settings;

/// <summary>The Calletec Cloud answers Settings gives, read from the tier catalogue and the session.</summary>
public sealed class CalletecCloudAnswerAvailability : INotifyPropertyChanged
{
    private readonly ICalletecCloudTierCatalog? _catalog;
    private readonly IUiDispatcher? _dispatcher;
    private readonly ICalletecCloudSession? _session;
    private readonly ITechnicalRecord? _record;
    private bool _reading;
    private bool _read;
    private IReadOnlyList<CalletecCloudTier> _tiers = [];
    private bool _signedIn;

    /// <summary>No catalogue: every answer is offered and nothing waits.</summary>
    public static CalletecCloudAnswerAvailability Ungated { get; } = new(null, null, null, null);

    private CalletecCloudAnswerAvailability(ICalletecCloudTierCatalog? catalog, IUiDispatcher? dispatcher,
        ICalletecCloudSession? session, ITechnicalRecord? record)
    {
        _catalog = catalog;
        _dispatcher = dispatcher;
        _session = session;
        _record = record;
        _read = catalog is null;
        _signedIn = session?.IsSignedIn ?? false;
        if (catalog is not null && session is not null && dispatcher is not null)
        {
            SignIn = new CalletecCloudSignInStrip(session, dispatcher, record, SyncWithSession);
            session.Changed += OnSessionChanged;
        }
    }

    /// <summary>
    /// Reads the answers from the tier catalogue; without one the shared <see cref="Ungated"/>
    /// instance is returned.
    /// </summary>
    public static CalletecCloudAnswerAvailability FromCatalog(ICalletecCloudTierCatalog? catalog,
        IUiDispatcher dispatcher, ICalletecCloudSession? session = null, ITechnicalRecord? record = null,
        INoticeBox? notice = null)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        if (catalog is null)
            return Ungated;
        var answers = new CalletecCloudAnswerAvailability(catalog, dispatcher, session, record);
        answers.SyncWithSession();
        return answers;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The sign-in strip, or null where there is no session to sign in to.</summary>
    public CalletecCloudSignInStrip? SignIn { get; }

    /// <summary>Whether a cloud answer waits for a sign-in first.</summary>
    public bool NeedsSignIn => SignIn is not null && !_signedIn;

    /// <summary>Whether the sign-in strip may be shown.</summary>
    public bool OffersSignIn => NeedsSignIn;

    /// <summary>Whether the catalogue has answered (always, without a catalogue).</summary>
    public bool AvailabilityRead => _read;

    /// <summary>Whether the catalogue answered with no tier, or did not answer.</summary>
    private bool Refused => _catalog is not null && _read && _tiers.Count == 0;

    /// <summary>Whether Cloud Only is offered: the rented route trains, or Calletec Cloud is not refused.</summary>
    public bool OffersCloudOnly(bool rentedRouteTrains) => rentedRouteTrains || !Refused;

    /// <summary>Whether Both is offered on the cloud's side.</summary>
    public bool OffersBoth => !Refused;

    /// <summary>Whether the reason Calletec Cloud will not start is shown.</summary>
    public bool ShowsUnavailableReason(bool rentedRouteTrains) => !rentedRouteTrains && Refused;

    /// <summary>The reason Calletec Cloud is not available here, or null when it is.</summary>
    public string? UnavailableReason(bool rentedRouteTrains) =>
        ShowsUnavailableReason(rentedRouteTrains) ? CloudGpuViewModel.NotAvailableText : null;

    /// <summary>The cheapest tier's price, or null when Calletec Cloud is not available here.</summary>
    public string? CloudTag => _tiers.Count == 0
        ? null
        : string.Create(CultureInfo.InvariantCulture, $"From ${_tiers.Min(t => t.PricePerJobUsd):0.00} a job");

    /// <summary>The availability as one shown value.</summary>
    public CalletecCloudAvailabilityAnswer Answer(bool rentedRouteTrains)
    {
        if (rentedRouteTrains || _catalog is null)
            return CalletecCloudAvailabilityAnswer.Available;
        if (NeedsSignIn)
            return CalletecCloudAvailabilityAnswer.NeedsSignIn;
        if (!_read)
            return CalletecCloudAvailabilityAnswer.Checking;
        return Refused ? CalletecCloudAvailabilityAnswer.NotAvailable : CalletecCloudAvailabilityAnswer.Available;
    }

    /// <summary>
    /// Follows the session: a sign-in (or a session without sign-in) starts the catalogue read
    /// once; a sign-out forgets what was read.
    /// </summary>
    public void SyncWithSession()
    {
        if (_catalog is null)
            return;
        var signedIn = _session?.IsSignedIn ?? false;
        if (signedIn != _signedIn)
        {
            _signedIn = signedIn;
            if (!signedIn && SignIn is not null)
            {
                _read = false;
                _tiers = [];
            }
            Raise();
        }
        if (!_read && !_reading && !NeedsSignIn)
            _ = ReadAsync();
    }

    private async Task ReadAsync()
    {
        _reading = true;
        IReadOnlyList<CalletecCloudTier> tiers;
        try
        {
            tiers = await _catalog!.GetTiersAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _record?.Write("calletec-cloud-tiers", [ex.GetType().FullName ?? ex.GetType().Name, ex.Message]);
            tiers = [];
        }
        Post(() =>
        {
            _reading = false;
            _tiers = tiers;
            _read = true;
            Raise();
        });
    }

    private void OnSessionChanged(object? sender, EventArgs e) => Post(SyncWithSession);

    private void Post(Action action)
    {
        if (_dispatcher is null || _dispatcher.CheckAccess())
            action();
        else
            _dispatcher.Post(action);
    }

    private void Raise()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NeedsSignIn)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OffersSignIn)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AvailabilityRead)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OffersBoth)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CloudTag)));
    }
}
