/*
 * Backs the signup-country panel: a picker pre-filled from the payment card, then the connection,
 * then the machine region, which the user must confirm before the profile records it. The
 * constructor reads the card and connection at once; only when neither names a country and none
 * was confirmed does it start an asynchronous connection reading, and it asks again on sign-in.
 * Late readings are marshalled to the dispatcher and either fill a still-empty, untouched picker
 * or become an offer shown in the hint, never overwriting an answer. Every change of SelectedCode
 * raises the properties that depend on it, and Confirm writes the choice through the profile.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Navigation;
using DradeDor.Onboarding.Acquisition;
using Calletec.Core.Rendering.OutputMark;
using Calletec.Infrastructure.OutputMark;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.RunPod;
using System;
using System.Threading.Tasks;

namespace DradeDor.Onboarding;

/// <summary>
/// The signup country, chosen from a list rather than typed into a box.
/// </summary>
/// <remarks>
/// A free-text code could name a country that does not exist, or a neighbour one keystroke
/// away. Only a recognised country can be confirmed.
/// </remarks>
public sealed partial class DeclaredCountryChoice : ObservableObject
{
    /// <summary>
    /// Holds the confirmed state: NeedsAnswer and ConfirmedLine read it, and Confirm is the only
    /// member here that writes it.
    /// </summary>
    private readonly IOutputMarkProfile _profile;
    /// <summary>
    /// Optional; when null, LocalOnly is always false.
    /// </summary>
    private readonly IComputeIntentStore? _intent;
    /// <summary>
    /// A recognised code from an earlier confirmed answer, or null; the hint uses it to tell a
    /// re-confirmation apart from a fresh suggestion.
    /// </summary>
    private readonly string? _confirmedBefore;

    /// <summary>True once the user has changed the picker.</summary>
    /// <remarks>
    /// A connection reading that arrives after the user has answered must not overwrite the
    /// answer. The suggestions exist so the user does not have to choose; once they have,
    /// an IP address has nothing to say.
    /// </remarks>
    private bool _touched;
    /// <summary>
    /// Set only around the assignment in ApplyConnection, so that OnSelectedCodeChanged does not
    /// count a connection fill as the user touching the picker.
    /// </summary>
    private bool _applying;

    /// <summary>What the picker was filled with when the panel was built.</summary>
    private readonly string _filledAtStart;

    /// <summary>The country the connection suggests when the picker already holds a different answer.</summary>
    private string? _connectionOffer;
    /// <summary>
    /// Set only when the constructor started an asynchronous reading; while null, MayAskAgain is
    /// always false.
    /// </summary>
    private readonly IConnectionCountry? _askable;
    private readonly IUiDispatcher? _dispatcher;
    private readonly ICalletecCloudSession? _session;
    /// <summary>
    /// Keeps at most one FollowUpAsync chained behind the reading in flight; further sign-ins while
    /// it waits add nothing.
    /// </summary>
    private bool _followUpQueued;

    /// <summary>Where the suggestion this picker shows came from.</summary>
    /// <remarks>A card beats a connection; a connection beats the local region.</remarks>
    private PrefillSource _suggestedFrom;

    /// <summary>
    /// Throws ArgumentNullException for a null profile, card or connection; a null windowsRegion
    /// falls back to MachineRegion.Read.
    /// </summary>
    public DeclaredCountryChoice(
        IOutputMarkProfile profile,
        IPaymentCardCountry paymentCard,
        IConnectionCountry connection,
        Func<string?>? windowsRegion = null,
        IComputeIntentStore? intent = null,
        IUiDispatcher? dispatcher = null,
        ICalletecCloudSession? session = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(paymentCard);
        ArgumentNullException.ThrowIfNull(connection);
        _profile = profile;
        _intent = intent;

        // The card says where this account belongs; the connection is the next-best answer
        // when there is no card; the region is the one of last resort.
        var card = paymentCard.Read();
        var online = connection.Read();
        Suggestion = DeclaredCountry.Suggest(
            card, online, (windowsRegion ?? MachineRegion.Read)());
        // Follows the same precedence as the suggestion: with no card country and a connection
        // country, the source is Connection. When neither assigns one the source is MachineRegion
        // even if the region gave nothing, in which case Suggestion is null and the hint asks the
        // user to choose.
        _suggestedFrom = DeclaredCountry.Assigned(card) is not null ? PrefillSource.PaymentCard
            : DeclaredCountry.Assigned(online) is not null ? PrefillSource.Connection
            : PrefillSource.MachineRegion;

        // Only a country the user confirmed before counts as an earlier answer.
        _confirmedBefore = profile.CountryConfirmed
            ? DeclaredCountry.Assigned(profile.SignUpCountry)
            : null;
        // An earlier confirmed answer wins over the suggestion, and the empty string stands for no
        // country. The backing field is written directly, so OnSelectedCodeChanged does not run
        // and _touched stays false.
        _selectedCode = _confirmedBefore ?? Suggestion ?? string.Empty;
        _filledAtStart = _selectedCode;

        // Whether the choice applies to this computer only follows the stored intent.
        if (intent is not null)
            intent.Changed += (_, _) => OnPropertyChanged(nameof(LocalOnly));

        _dispatcher = dispatcher;

        // Ask the connection only when nothing local answered and the user has not confirmed
        // a country.
        if (DeclaredCountry.Assigned(card) is null
            && DeclaredCountry.Assigned(online) is null
            && !profile.CountryConfirmed)
        {
            _askable = connection;
            // Started at once and kept in ConnectionAsked, which AskAgainOnSignIn uses to tell
            // whether a reading is still in flight.
            ConnectionAsked = AskConnectionAsync(connection);

            // Signing in later asks the connection again.
            if (session is not null)
            {
                _session = session;
                session.Changed += OnSessionChanged;
            }
        }
    }

    /// <summary>The pending or finished reading of the connection's country.</summary>
    internal Task ConnectionAsked { get; private set; } = Task.CompletedTask;

    /// <summary>Every country the picker offers, with English names.</summary>
    public IReadOnlyList<DeclaredCountry.Named> Countries { get; } = DeclaredCountry.Names;

    /// <summary>The country the picker was pre-filled with, awaiting the user's confirmation.</summary>
    /// <remarks>Null when there was no such country: a guess is never recorded as an answer.</remarks>
    public string? Suggestion { get; private set; }

    [ObservableProperty]
    private string _selectedCode;

    /// <summary>
    /// Whether the marking choice applies to this computer rather than to this account.
    /// </summary>
    /// <remarks>
    /// On when the user has chosen to keep using Calletec here without an account.
    /// </remarks>
    public bool LocalOnly => _intent?.Current == ComputeIntent.ThisMachine;

    /// <summary>Whether the country still has to be confirmed or the EU notice acknowledged.</summary>
    public bool NeedsAnswer =>
        !_profile.CountryConfirmed
        || EuMarkingNotice.Required(_profile.SignUpCountry, _profile.NoticeAcknowledged);

    /// <summary>Whether the selected country requires the EU marking notice.</summary>
    public bool ShowsEuNotice =>
        EuAiActRegion.RequiresMarking(DeclaredCountry.Assigned(SelectedCode));

    /// <summary>The country on screen, for the picker's selection to bind to.</summary>
    /// <remarks>
    /// The list holds display items rather than country codes, so the binding is one way in
    /// and writes back only a recognised country.
    /// </remarks>
    public DeclaredCountry.Named? SelectedCountry
    {
        // Null when SelectedCode is not a listed country, which leaves the picker with no item
        // selected.
        get => DeclaredCountry.NamedFor(SelectedCode);
        set
        {
            // A null from the view, as when the list clears its selection, is ignored so the code
            // the panel holds is kept.
            if (value is { } country)
                SelectedCode = country.Code;
        }
    }

    /// <summary>
    /// Whether the selection is a country a change may be confirmed for.
    /// </summary>
    /// <remarks>
    /// True while what the picker holds is a known country and can be accepted as it stands.
    /// </remarks>
    public bool CanConfirm => CanConfirmCountry();

    /// <summary>
    /// The line shown above the picker, saying what is asked of the user.
    /// </summary>
    public string? Hint
    {
        get
        {
            // A value that normalises to a code but is not an assigned country gets the correcting
            // hint before any other case is considered.
            var chosen = DeclaredCountry.Normalize(SelectedCode);
            if (chosen is not null && DeclaredCountry.Assigned(chosen) is null)
                return $"{chosen} is not a country code. Greece is GR, and the United Kingdom is GB.";

            // Null when the picker is empty or holds no recognised country; the checks below
            // compare against this, not the raw text.
            var assigned = DeclaredCountry.Assigned(SelectedCode);

            // Naming what was chosen before is still a confirmation to be made.
            if (_confirmedBefore is not null && string.Equals(assigned, _confirmedBefore, StringComparison.Ordinal))
                return "You chose this country before. Confirm it.";

            // The connection disagrees with what the picker holds, so it is offered rather
            // than applied.
            if (_connectionOffer is { } offered
                && !string.Equals(assigned, offered, StringComparison.Ordinal))
            {
                // Shown only while the picker disagrees with the offer; choosing the offered
                // country makes the hint fall through to the cases below.
                return DeclaredCountryCopy.ConnectionOffer(offered);
            }

            // While the picker still shows the suggestion, say where the value came from.
            var untouched = string.Equals(assigned, Suggestion, StringComparison.Ordinal);
            // Only when there was no earlier answer and the picker still matches the suggestion;
            // once the user picks something else, the generic prompt below applies.
            if (_confirmedBefore is null && untouched)
                return Suggestion is null
                    ? "Choose your country."
                    : PrefillHint(_suggestedFrom, OperatingSystem.IsWindows());

            return assigned is null ? "Choose your country." : "Confirm your country.";
        }
    }

    /// <summary>The confirmed country, once no answer is needed.</summary>
    /// <remarks>
    /// Empty while the answer is still needed.
    /// </remarks>
    public string ConfirmedLine =>
        NeedsAnswer ? string.Empty : DeclaredCountryCopy.Confirmed(_profile.SignUpCountry);

    /// <summary>
    /// The line that says where a shown country came from.
    /// </summary>
    internal static string PrefillHint(PrefillSource source, bool windows) => source switch
    {
        PrefillSource.PaymentCard => "Pre-filled from your payment card. Confirm it.",
        PrefillSource.Connection => DeclaredCountryCopy.FromConnection,
        _ => $"Pre-filled from {(windows ? "the Windows region" : "this computer's region")}. Confirm it.",
    };

    /// <summary>
    /// The toolkit generates ConfirmCommand from this method; OnSelectedCodeChanged calls
    /// NotifyCanExecuteChanged so the button follows the picker.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfirmCountry))]
    private void Confirm()
    {
        var code = DeclaredCountry.Assigned(SelectedCode);
        // Repeats the CanExecute check, so running the command directly with no recognised country
        // writes nothing.
        if (code is null)
            return;

        _profile.ConfirmCountry(code);

        // Confirming a country within the EU or EEA is the declaration itself, so the
        // separate "I have read this" note is then redundant.
        if (EuAiActRegion.RequiresMarking(code))
            _profile.NoticeAcknowledged = true;

        // These read the profile rather than SelectedCode, so nothing raises them automatically
        // after the profile is written.
        OnPropertyChanged(nameof(NeedsAnswer));
        OnPropertyChanged(nameof(CanConfirm));
        OnPropertyChanged(nameof(ConfirmedLine));
    }

    private bool CanConfirmCountry() => DeclaredCountry.Assigned(SelectedCode) is not null;

    /// <summary>
    /// Ask the connection again once the session changes.
    /// </summary>
    /// <remarks>
    /// The session may change on any thread; the panel is only touched on the dispatcher.
    /// </remarks>
    private void OnSessionChanged(object? sender, EventArgs e)
    {
        // Off the dispatcher thread the work is posted and this returns; with no dispatcher, or
        // already on its thread, it runs inline.
        if (_dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            dispatcher.Post(AskAgainOnSignIn);
            return;
        }

        AskAgainOnSignIn();
    }

    /// <summary>Ask the connection now, or after the reading in flight, when asking again is allowed.</summary>
    private void AskAgainOnSignIn()
    {
        // Every sign-in passes through here, so the guard must reject everything a reading should
        // no longer change.
        if (!MayAskAgain())
            return;

        // No reading pending, so a fresh one replaces the finished task.
        if (ConnectionAsked.IsCompleted)
        {
            ConnectionAsked = AskConnectionAsync(_askable!);
            return;
        }

        // A reading is still running: chain one follow-up behind it rather than running two
        // readings side by side.
        if (!_followUpQueued)
        {
            _followUpQueued = true;
            ConnectionAsked = FollowUpAsync(ConnectionAsked);
        }
    }

    /// <summary>Everything that must hold before the connection is asked again.</summary>
    /// <remarks>
    /// The sign-in event fires on every sign-in, not only the first. An answer the user gave,
    /// a confirmed country, or an offer already made must not be undone by the connection.
    /// </remarks>
    private bool MayAskAgain() => _askable is not null
        && _session is { IsSignedIn: true }
        && !_touched
        && !_profile.CountryConfirmed
        && _suggestedFrom != PrefillSource.Connection
        && _connectionOffer is null;

    /// <summary>Ask the connection again when the earlier reading is in hand.</summary>
    private async Task FollowUpAsync(Task inFlight)
    {
        // The earlier reading is awaited first so that whatever it applied is visible to
        // MayAskAgain; if it filled the picker or made an offer, the follow-up then does nothing.
        await inFlight.ConfigureAwait(false);

        Task start;
        var dispatcher = _dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            start = StartFollowUp();
        }
        else
        {
            // Carries the task StartFollowUp returns back from the dispatcher callback;
            // asynchronous continuations keep the code after the await from running inside that
            // callback.
            var started = new TaskCompletionSource<Task>(TaskCreationOptions.RunContinuationsAsynchronously);
            dispatcher.Post(() => started.TrySetResult(StartFollowUp()));
            start = await started.Task.ConfigureAwait(false);
        }

        await start.ConfigureAwait(false);
    }

    /// <summary>Where the follow-up reads the panel the dispatcher owns.</summary>
    private Task StartFollowUp()
    {
        // Cleared on the dispatcher thread, where the signals that queue it are also handled.
        _followUpQueued = false;
        // Rechecked because the earlier reading, or the user, may have answered while this waited.
        return MayAskAgain() ? AskConnectionAsync(_askable!) : Task.CompletedTask;
    }

    /// <summary>Read the connection and apply it to the panel when it returns.</summary>
    private async Task AskConnectionAsync(IConnectionCountry connection)
    {
        string? link;
        IUiDispatcher? dispatcher = _dispatcher;

        try
        {
            // Only an assigned country counts; anything else becomes null and is dropped below.
            link = DeclaredCountry.Assigned(await connection.ReadAsync().ConfigureAwait(false));
        }
        catch (Exception)
        {
            // A failed reading leaves the panel on what it holds.
            return;
        }

        if (link is null)
            return;

        // With no dispatcher, or already on its thread, the answer is applied inline.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            ApplyConnection(link);
            return;
        }

        // Posted to the panel's thread; the wait keeps this task from completing before the
        // answer is applied.
        var applied = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // ApplyConnection touches bound state, so it must run on the dispatcher thread.
        dispatcher.Post(() =>
        {
            ApplyConnection(link);
            applied.TrySetResult();
        });
        await applied.Task.ConfigureAwait(false);
    }

    /// <summary>Use the answer while the user has not given one, and otherwise offer it.</summary>
    /// <remarks>
    /// On the thread the panel lives on (the caller makes it so).
    /// Silently replacing an answer the user has already given is the one thing to avoid.
    /// Once the picker holds a country, the connection's answer is offered in the hint instead.
    /// </remarks>
    private void ApplyConnection(string link)
    {
        // A confirmed country is neither replaced nor contested by the connection.
        if (_profile.CountryConfirmed)
            return;

        // The suggestion may fill the picker only when it started empty, still is empty, and
        // the user has not touched it.
        if (!_touched && _filledAtStart.Length == 0 && SelectedCode.Length == 0)
        {
            // Recording the source as Connection makes MayAskAgain refuse later sign-ins, so the
            // connection is consulted only once for a fill.
            Suggestion = link;
            _suggestedFrom = PrefillSource.Connection;
            OnPropertyChanged(nameof(Suggestion));

            // Assignment, not confirmation: nothing is written.
            _applying = true;
            try
            {
                // Without the _applying flag, the change handler would mark this as the user's own
                // answer.
                SelectedCode = link;
            }
            finally
            {
                _applying = false;
            }

            // The hint now reflects a picker with a country in it.
            OnPropertyChanged(nameof(Hint));
            return;
        }

        // The connection agrees with what the picker holds, so there is nothing to offer.
        if (string.Equals(DeclaredCountry.Assigned(SelectedCode), link, StringComparison.Ordinal))
            return;

        // Once an offer exists, MayAskAgain stays false, so the connection is not asked again.
        _connectionOffer = link;
        OnPropertyChanged(nameof(Hint));
    }

    /// <summary>
    /// Runs on every change made through the SelectedCode property, including the connection fill,
    /// but not on the constructor's direct field write.
    /// </summary>
    partial void OnSelectedCodeChanged(string value)
    {
        if (!_applying)
        {
            _touched = true;
        }

        // Each of these is derived from SelectedCode and would go stale without a notification.
        OnPropertyChanged(nameof(SelectedCountry));
        OnPropertyChanged(nameof(CanConfirm));
        OnPropertyChanged(nameof(Hint));
        OnPropertyChanged(nameof(ShowsEuNotice));
        // Re-evaluates CanConfirmCountry so the Confirm button enables only for a recognised
        // country.
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Listed in order of precedence: a card beats a connection, and a connection beats the machine
    /// region.
    /// </summary>
    internal enum PrefillSource
    {
        PaymentCard,
        Connection,
        MachineRegion,
    }
}

/// <summary>
/// The plain sentences the declared-country question is presented with.
/// </summary>
/// <remarks>
/// Wording the user reads rather than behaviour, so it lives apart from the panel.
/// </remarks>
public static class DeclaredCountryCopy
{
    public const string Heading = "Your country";

    public const string Why =
        "Calletec follows the law where you live. In the EU and EEA, every image you save says it "
        + "was made by AI. Calletec Cloud also uses it to choose where your files are kept.";

    public const string FromConnection =
        "Suggested from your internet connection, which a VPN can change. Confirm it.";

    public const string Confirm = "Confirm";
    public const string ConfirmFirst = "Confirm your country first";

    /// <summary>Turns a connection read into the question asked of the user.</summary>
    public static string ConnectionOffer(string code)
        => $"Your internet connection suggests {DeclaredCountry.EnglishNameOf(code) ?? code}, "
           + "which a VPN can change. Confirm the country you live in.";

    /// <summary>
    /// Returns empty for a code that is not an assigned country, and falls back to the bare code
    /// when no English name is known.
    /// </summary>
    public static string Confirmed(string? code)
    {
        var country = DeclaredCountry.Assigned(code);
        if (country is null)
        {
            return string.Empty;
        }

        var named = DeclaredCountry.EnglishNameOf(country);
        return named is not null ? $"{named}, confirmed" : $"{country}, confirmed";
    }
}
