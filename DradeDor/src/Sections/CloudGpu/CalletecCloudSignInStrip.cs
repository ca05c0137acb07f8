/*
 * The e-mail sign-in to Calletec Cloud as one strip: ask for an address, send the link, wait while
 * the session polls until the link is followed, then show who is signed in. A refusal becomes one
 * outcome line (and a technical record when one is kept). Session changes are posted to the UI
 * thread; Cancel stops a wait in progress.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Diagnostics;
using DradeDor.Navigation;
using Calletec.Infrastructure.Cloud;

namespace DradeDor.Sections.CloudGpu;

/// <summary>The in-place sign-in to Calletec Cloud by a link sent by e-mail.</summary>
public sealed partial class CalletecCloudSignInStrip : ObservableObject, IDisposable
{
    private readonly ICalletecCloudSession _session;
    private readonly IUiDispatcher _dispatcher;
    private readonly ITechnicalRecord? _record;
    private readonly Action? _signedIn;
    private CancellationTokenSource? _wait;
    private CalletecCloudPendingSignIn? _pending;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendLinkCommand))]
    private string _askEmail = "";

    [ObservableProperty]
    private string? _outcomeLine;

    public CalletecCloudSignInStrip(
        ICalletecCloudSession session,
        IUiDispatcher dispatcher,
        ITechnicalRecord? record = null,
        Action? signedIn = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(dispatcher);
        _session = session;
        _dispatcher = dispatcher;
        _record = record;
        _signedIn = signedIn;
        _session.Changed += OnSessionChanged;
    }

    public bool IsSignedIn => _session.IsSignedIn;

    public bool IsWaiting => _pending is not null && !IsSignedIn;

    public bool IsAsking => !IsSignedIn && _pending is null;

    public bool CanSignOut => IsSignedIn;

    public bool HasOutcome => !string.IsNullOrEmpty(OutcomeLine);

    /// <summary>The code shown both here and on the page the link opens.</summary>
    public string? BrowserCode => _pending?.MatchingCode;

    public string WaitingBody =>
        $"We sent a link to {_pending?.Account ?? AskEmail}. Open it and check that the page shows the code below.";

    public string SignedInLine =>
        (_session.Account ?? _session.AccountId) is { Length: > 0 } who
            ? $"Signed in to Calletec Cloud as {who}."
            : "Signed in to Calletec Cloud.";

    partial void OnOutcomeLineChanged(string? value) => OnPropertyChanged(nameof(HasOutcome));

    private bool CanSendLink() => !string.IsNullOrWhiteSpace(AskEmail) && AskEmail.Contains('@');

    [RelayCommand(CanExecute = nameof(CanSendLink))]
    private Task SendLink() => SendAsync(AskEmail.Trim());

    [RelayCommand]
    private Task SendAgain() => SendAsync(_pending?.Account ?? AskEmail.Trim());

    [RelayCommand]
    private void UseAnotherEmail()
    {
        Cancel();
        OutcomeLine = null;
        Refresh();
    }

    [RelayCommand]
    private void SignOut()
    {
        Cancel();
        _session.SignOut();
        Refresh();
    }

    /// <summary>Raised when a sign-in is given up.</summary>
    public event EventHandler? Cancelled;

    /// <summary>Stops waiting for the link; the strip asks again.</summary>
    public void Cancel()
    {
        _wait?.Cancel();
        _wait?.Dispose();
        _wait = null;
        _pending = null;
        Refresh();
        Cancelled?.Invoke(this, EventArgs.Empty);
    }

    private async Task SendAsync(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return;
        _wait?.Cancel();
        var wait = _wait = new CancellationTokenSource();
        OutcomeLine = null;
        try
        {
            _pending = await _session.StartEmailSignInAsync(email, wait.Token).ConfigureAwait(true);
            Refresh();
            if (_pending is null)
                return;
            await _session.FinishEmailSignInAsync(_pending, wait.Token).ConfigureAwait(true);
            _pending = null;
            Refresh();
            if (IsSignedIn)
                _signedIn?.Invoke();
        }
        catch (OperationCanceledException) when (wait.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _pending = null;
            OutcomeLine = Outcome(ex);
            _record?.Write("calletec-cloud-sign-in", [ex.GetType().FullName ?? ex.GetType().Name, ex.Message]);
            Refresh();
        }
    }

    /// <summary>The one line a refused sign-in shows.</summary>
    internal static string Outcome(Exception fault) => fault is CalletecCloudEmailSignInException refused
        ? refused.Failure switch
        {
            CalletecCloudEmailSignInFailure.Unreachable => "Calletec Cloud could not be reached. Check the connection, then try again.",
            CalletecCloudEmailSignInFailure.NotOffered => "Calletec Cloud does not offer sign-in by e-mail here.",
            CalletecCloudEmailSignInFailure.EmailRefused => "Calletec Cloud did not accept that address.",
            CalletecCloudEmailSignInFailure.SentMomentsAgo => "A link was sent moments ago. The first one still works.",
            CalletecCloudEmailSignInFailure.DailyLimit => "Too many links were asked for today. Try again tomorrow.",
            CalletecCloudEmailSignInFailure.MailNotSent => "The e-mail could not be sent. Try again later.",
            CalletecCloudEmailSignInFailure.Expired => "The sign-in link was not opened in time. Send a new one.",
            _ => "Calletec Cloud refused the sign-in. Send a new link.",
        }
        : "The sign-in did not finish. Send a new link.";

    private void OnSessionChanged(object? sender, EventArgs e) => _dispatcher.Post(Refresh);

    private void Refresh()
    {
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(IsWaiting));
        OnPropertyChanged(nameof(IsAsking));
        OnPropertyChanged(nameof(CanSignOut));
        OnPropertyChanged(nameof(BrowserCode));
        OnPropertyChanged(nameof(WaitingBody));
        OnPropertyChanged(nameof(SignedInLine));
    }

    public void Dispose()
    {
        _session.Changed -= OnSessionChanged;
        _wait?.Cancel();
        _wait?.Dispose();
        _wait = null;
    }
}
