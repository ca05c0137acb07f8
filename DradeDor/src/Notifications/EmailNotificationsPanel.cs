/*
 * Presents the email alert settings as bindable properties and commands over an EmailNotifications
 * model, and turns its turn-on answers and send outcomes into one message line plus visibility
 * flags. Turning email on goes through TurnOnAsync, and Apply then maps the answer to asking for
 * sign-in, asking for an address or clearing state. A sign-in strip is created on demand and torn
 * down once the model reports a signed-in session or email is switched off. Model changes arrive
 * through OnNotificationsChanged and are sent to the UI dispatcher when one is given. After every
 * change RaiseState re-announces all derived properties, because most getters read through to the
 * model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using Calletec.Infrastructure.Cloud;

namespace DradeDor.Notifications;

/// <summary>
/// The notifications panel's email section: the email switch, the choice of
/// what to mail, the address to mail and the sign-in that email needs.
/// </summary>
public sealed partial class EmailNotificationsPanel : ObservableObject, IDisposable
{
  readonly EmailNotifications _notifications;
  readonly ICalletecCloudSession? _session;
  readonly IUiDispatcher? _dispatcher;
  readonly AsyncRelayCommand _useAddress;
  /// <summary>
  /// When true, the NeedsSignIn answer leaves Message empty for a signed-out person, because
  /// SettingsLine already shows the same sign-in wording.
  /// </summary>
  readonly bool _saysSignInInItsLine;
  /// <summary>
  /// Set when the strip was opened from the prompt rather than by turning email on; it gates the
  /// cancel button and is reset whenever the strip is closed or dropped.
  /// </summary>
  bool _signInFromPrompt;
  CalletecCloudSignInStrip? _signIn;
  /// <summary>
  /// Keeps the switch reading as on and the address box visible while the model wants a typed
  /// address.
  /// </summary>
  bool _asksForAddress;
  /// <summary>
  /// True for the length of a model turn-on call, and it disables UseAddressCommand meanwhile.
  /// </summary>
  bool _checking;
  /// <summary>
  /// Holds the switch on while a turn-on call is in flight, before the model reports any state of
  /// its own.
  /// </summary>
  bool _turningOn;
  bool _disposed;
  /// <summary>
  /// Counts turn-on attempts; each call keeps its own number so an older call finishing late does
  /// not clear _turningOn for a newer one.
  /// </summary>
  int _turnOns;

  public EmailNotificationsPanel(
    EmailNotifications notifications,
    IUiDispatcher? dispatcher = null,
    bool saysSignInInItsLine = false)
  {
    ArgumentNullException.ThrowIfNull(notifications);
    _notifications = notifications;
    _session = notifications.Session;
    _dispatcher = dispatcher;
    _saysSignInInItsLine = saysSignInInItsLine;
    // The address can be submitted only while one is being asked for, no check is running and the
    // draft holds non-blank text.
    _useAddress = new AsyncRelayCommand(
      UseAddressAsync,
      () => _asksForAddress && !_checking &&
            !string.IsNullOrWhiteSpace(AddressDraft));
    ForgetAddressCommand = new RelayCommand(
      _notifications.ForgetAddress,
      () => _notifications.Current.Address is not null);
    SignInCommand = new RelayCommand(
      OpenSignInForEmail,
      () => ShowsSignInPrompt);
    CancelSignInCommand = new RelayCommand(
      CancelSignInFromPrompt,
      () => ShowsCancelSignIn);
    // Subscribing before the probe lets any property changes raised during it reach the panel.
    _notifications.PropertyChanged += OnNotificationsChanged;
    _notifications.ProbeAsync();
  }

  public IAsyncRelayCommand UseAddressCommand => _useAddress;
  public IRelayCommand ForgetAddressCommand { get; }
  public IRelayCommand SignInCommand { get; }
  public IRelayCommand CancelSignInCommand { get; }

  /// <summary>
  /// Appears for a strip opened from the prompt that is still showing while the switch is off;
  /// CancelSignInFromPrompt repeats the switch check.
  /// </summary>
  public bool ShowsCancelSignIn =>
    _signInFromPrompt && ShowsSignIn && !IsChecked;

  /// <summary>
  /// The prompt to sign in shows while email is offered, the person is not
  /// signed in and no sign-in strip is open.
  /// </summary>
  public bool ShowsSignInPrompt =>
    IsOffered && !_notifications.IsSignedIn && SignIn is null;

  /// <summary>
  /// The line under the email switch; it differs by whether the person is
  /// signed in.
  /// </summary>
  public string SettingsLine => _notifications.IsSignedIn
    ? "Calletec can email you when setup finishes or stops, when the model " +
      "downloads finish, and when a training finishes or stops. Email needs a free " +
      "Calletec Cloud sign‑in, and goes only to the address you sign in with."
    : "Sign in to Calletec Cloud to get email. The address you sign in with is " +
      "the one Calletec emails.";

  /// <summary>
  /// Whether the email section appears at all.
  /// </summary>
  public bool IsOffered => _notifications.IsOffered;

  /// <summary>
  /// Email's own switch. Turning it on asks for a sign-in or an address when
  /// one is needed; turning it off closes the sign-in and clears the message.
  /// </summary>
  public bool IsChecked
  {
    // Reads as on while any step toward email is pending, not just when the model is on: waiting
    // for sign-in, asking for an address, or a turn-on call in flight.
    get => _notifications.IsOn ||
           _notifications.IsWaitingForSignIn ||
           _asksForAddress ||
           _turningOn;
    set
    {
      // Comparing with the combined state means setting true while a sign-in or address request is
      // already pending starts no second turn-on.
      if (value == IsChecked)
      {
        return;
      }
      if (value)
      {
        // The answer of this call is applied later by Apply through OnUi.
        TurnOnAsync(null);
      }
      else
      {
        // Every pending step is cleared first so the getter reads false, then any strip is closed
        // and the model told before RaiseState re-announces everything.
        _turningOn = false;
        _asksForAddress = false;
        Message = null;
        CloseSignIn();
        _notifications.TurnOff();
        RaiseState();
      }
    }
  }

  /// <summary>
  /// The three mail choices read and write through to the model's Current choices; their change
  /// notices come from RaiseState.
  /// </summary>
  public bool SetupMail
  {
    get => _notifications.Current.Setup;
    set => _notifications.ChooseSetupMail(value);
  }

  public bool ModelsMail
  {
    get => _notifications.Current.Models;
    set => _notifications.ChooseModelsMail(value);
  }

  public bool TrainingMail
  {
    get => _notifications.Current.Training;
    set => _notifications.ChooseTrainingMail(value);
  }

  public bool ShowsChoices => _notifications.IsOn;

  public bool ShowsAddressBox => _asksForAddress && _notifications.IsSignedIn;

  public bool ShowsSignIn => SignIn is not null && !_notifications.IsSignedIn;

  public CalletecCloudSignInStrip? SignIn => _signIn;

  public bool ShowsGoesTo => _notifications.WillSend;

  public string GoesTo => EmailNotificationsCopy.GoesTo(
    _notifications.MaskedAddress);

  public bool ShowsForget => _notifications.Current.Address is not null;

  /// <summary>
  /// Holds one line at a time, either a prompt, a turn-on problem or the last send outcome, and
  /// later events overwrite earlier ones.
  /// </summary>
  [ObservableProperty] string? _message;

  [ObservableProperty] string _addressDraft = string.Empty;

  public bool HasMessage => !string.IsNullOrEmpty(Message);

  /// <summary>
  /// Whether the message tells of something that went wrong rather than
  /// asking the person to sign in or to type the address.
  /// </summary>
  public bool MessageIsError =>
    HasMessage &&
    Message is not "Sign in to Calletec Cloud to get email. The address you sign in with is the one Calletec emails."
      and not "Type the address you sign in to Calletec Cloud with. Calletec keeps it on this computer.";

  /// <summary>
  /// An info message is any message that is not an error, which here means one of the two prompt
  /// lines.
  /// </summary>
  public bool HasInfoMessage => HasMessage && !MessageIsError;

  public bool HasErrorMessage => MessageIsError;

  partial void OnAddressDraftChanged(string value) =>
    _useAddress.NotifyCanExecuteChanged();

  /// <summary>
  /// The four message flags derive from Message, so they are re-raised on each change rather than
  /// in RaiseState.
  /// </summary>
  partial void OnMessageChanged(string? value)
  {
    OnPropertyChanged(nameof(HasMessage));
    OnPropertyChanged(nameof(MessageIsError));
    OnPropertyChanged(nameof(HasInfoMessage));
    OnPropertyChanged(nameof(HasErrorMessage));
  }

  async Task UseAddressAsync() => await TurnOnAsync(AddressDraft);

  async Task TurnOnAsync(string? typed)
  {
    // The attempt number is taken before any await so the completion can tell whether a newer
    // attempt has started.
    var mine = ++_turnOns;
    _checking = true;
    _turningOn = true;
    _useAddress.NotifyCanExecuteChanged();
    EmailTurnOnAnswer answer;
    var failed = false;
    try
    {
      answer = await _notifications.TurnOnAsync(typed).ConfigureAwait(true);
    }
    catch (Exception)
    {
      answer = default;
      failed = true;
    }
    finally
    {
      // Cleared even when the model call throws; a failed call then shows the check problem
      // instead of running Apply.
      _checking = false;
    }
    OnUi(() =>
    {
      // Example: attempts 1 and 2 are in flight and 1 finishes first; mine is 1 while _turnOns is
      // 2, so _turningOn stays true until attempt 2 ends.
      if (mine == _turnOns)
      {
        _turningOn = false;
      }
      // Only the newest attempt's answer is applied; an older attempt finishing late is ignored.
      if (mine != _turnOns)
      {
        return;
      }
      if (failed)
      {
        Message =
          "Calletec Cloud could not check the address. Try again in a moment.";
        _useAddress.NotifyCanExecuteChanged();
        RaiseState();
        return;
      }
      Apply(answer);
    });
  }

  void Apply(EmailTurnOnAnswer answer)
  {
    switch (answer)
    {
      case EmailTurnOnAnswer.On:
        _asksForAddress = false;
        AddressDraft = string.Empty;
        Message = null;
        CloseSignIn();
        break;
      // The strip opens in either case, provided a session exists.
      case EmailTurnOnAnswer.NeedsSignIn:
        _asksForAddress = false;
        Message = _saysSignInInItsLine && !_notifications.IsSignedIn
          ? null
          : "Sign in to Calletec Cloud to get email. The address you sign in with is " +
            "the one Calletec emails.";
        OpenSignIn();
        break;
      case EmailTurnOnAnswer.NeedsAddress:
        _asksForAddress = true;
        Message =
          "Type the address you sign in to Calletec Cloud with. Calletec keeps it on this computer.";
        break;
      // Like NeedsAddress this keeps the address box open, but its line is not one of the two
      // prompts, so MessageIsError counts it as an error.
      case EmailTurnOnAnswer.AddressMismatch:
        _asksForAddress = true;
        Message = "That is not the address you sign in to Calletec Cloud with.";
        break;
      case EmailTurnOnAnswer.NotOffered:
        _asksForAddress = false;
        Message = null;
        break;
      // Withdrawn changes nothing here, but the state is still re-raised below.
      case EmailTurnOnAnswer.Withdrawn:
        break;
      // Any other answer is shown as a failed address check.
      default:
        Message =
          "Calletec Cloud could not check the address. Try again in a moment.";
        break;
    }
    _useAddress.NotifyCanExecuteChanged();
    RaiseState();
  }

  void OpenSignInForEmail()
  {
    OpenSignIn();
    // The flag is set only if a strip actually opened; without a session OpenSignIn does nothing.
    _signInFromPrompt = _signIn is not null;
    RaiseState();
  }

  void CancelSignInFromPrompt()
  {
    // Once email is on or pending, the strip belongs to the turn-on and is not closed from the
    // prompt.
    if (IsChecked) return;
    CloseSignIn();
    RaiseState();
  }

  void OpenSignIn()
  {
    // Keeps at most one strip, and without a cloud session no strip is made.
    if (_signIn is not null || _session is null)
    {
      return;
    }
    _signIn = new CalletecCloudSignInStrip(_session, _dispatcher);
  }

  void CloseSignIn()
  {
    if (_signIn is null)
    {
      return;
    }
    // The strip is cancelled, then disposed, and the reference dropped so ShowsSignIn and
    // ShowsSignInPrompt update.
    _signIn.Cancel();
    _signIn.Dispose();
    _signIn = null;
    _signInFromPrompt = false;
  }

  void OnNotificationsChanged(object? sender, PropertyChangedEventArgs e)
  {
    OnUi(() =>
    {
      // After sign-in succeeds the strip is disposed without Cancel and the prompt flag reset.
      if (_notifications.IsSignedIn && _signIn is not null)
      {
        _signIn.Dispose();
        _signIn = null;
        _signInFromPrompt = false;
      }
      // Once the model is on, a leftover sign-in or address prompt is cleared; error lines stay.
      if (_notifications.IsOn && HasInfoMessage)
      {
        Message = null;
      }
      // Only a LastOutcome change rewrites the message: Sent clears an earlier outcome line but
      // keeps a prompt or turn-on error, and unlisted outcomes keep the current message.
      if (e.PropertyName == nameof(EmailNotifications.LastOutcome))
      {
        Message = _notifications.LastOutcome switch
        {
          CalletecCloudNotifyOutcome.AddressDoesNotMatchAccount =>
            "The last email did not go. The address on this computer is not the " +
            "one you sign in to Calletec Cloud with.",
          CalletecCloudNotifyOutcome.DailyCeilingReached =>
            "Calletec sent the most email it sends in a day. The next one goes tomorrow.",
          CalletecCloudNotifyOutcome.ContextUnavailable =>
            "The last email did not go. Sign in to Calletec Cloud again to get " +
            "email.",
          CalletecCloudNotifyOutcome.Sent => IsMailOutcome(Message)
            ? null
            : Message,
          CalletecCloudNotifyOutcome.NotSignedIn =>
            "Calletec Cloud cannot send email yet, so the last email did not go.",
          CalletecCloudNotifyOutcome.Failed =>
            "The last email did not go. Calletec will try with the next one.",
          _ => Message
        };
      }
      RaiseState();
    });
  }

  /// <summary>
  /// Recognizes outcome lines by exact text, so any wording change in the switch above has to be
  /// matched here.
  /// </summary>
  static bool IsMailOutcome(string? message) => message is
    "Calletec Cloud cannot send email yet, so the last email did not go." or
    "Calletec sent the most email it sends in a day. The next one goes tomorrow." or
    "The last email did not go. Calletec will try with the next one." or
    "The last email did not go. The address on this computer is not the one you sign in to Calletec Cloud with." or
    "The last email did not go. Sign in to Calletec Cloud again to get email.";

  /// <summary>
  /// One model change can shift many read-through properties, so all are re-announced and the three
  /// synchronous commands' can-execute refreshed.
  /// </summary>
  void RaiseState()
  {
    OnPropertyChanged(nameof(IsOffered));
    OnPropertyChanged(nameof(IsChecked));
    OnPropertyChanged(nameof(SetupMail));
    OnPropertyChanged(nameof(ModelsMail));
    OnPropertyChanged(nameof(TrainingMail));
    OnPropertyChanged(nameof(ShowsChoices));
    OnPropertyChanged(nameof(ShowsAddressBox));
    OnPropertyChanged(nameof(ShowsSignIn));
    OnPropertyChanged(nameof(SignIn));
    OnPropertyChanged(nameof(ShowsGoesTo));
    OnPropertyChanged(nameof(GoesTo));
    OnPropertyChanged(nameof(ShowsForget));
    OnPropertyChanged(nameof(ShowsSignInPrompt));
    OnPropertyChanged(nameof(ShowsCancelSignIn));
    OnPropertyChanged(nameof(SettingsLine));
    ForgetAddressCommand.NotifyCanExecuteChanged();
    SignInCommand.NotifyCanExecuteChanged();
    CancelSignInCommand.NotifyCanExecuteChanged();
  }

  void OnUi(Action action)
  {
    // Runs inline when there is no dispatcher or the caller is already on its thread, and
    // otherwise queues the action, so model events may come from any thread.
    if (_dispatcher is null || _dispatcher.CheckAccess())
    {
      action();
    }
    else
    {
      _dispatcher.Post(action);
    }
  }

  public void Dispose()
  {
    // Repeat calls do nothing; the first unsubscribes from the model and disposes any open strip.
    if (_disposed)
    {
      return;
    }
    _disposed = true;
    _notifications.PropertyChanged -= OnNotificationsChanged;
    _signIn?.Dispose();
    _signIn = null;
  }
}
