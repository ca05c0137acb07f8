/*
 * Projects the wizard engine's state onto the shared frame's navbar, footer and content area. It
 * also decides how much of that frame it draws itself or leaves to an embedding surface, through
 * the hosted flag. On construction it builds one step mark per wizard node and attaches to the
 * current step. It then listens for two kinds of change: wizard changes re-raise the back and
 * forward properties, and step changes re-attach to the new step's IWizardStepChrome. Every
 * presentation property is computed on read from the wizard and that chrome, so staying correct
 * depends on raising the right names whenever either source changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DradeDor.Navigation;

/// <summary>
/// Drives the shared wizard frame (<see cref="WizardShellView"/>): the
/// back / forward navbar, the recommendation + footer picker, and the
/// transient-notice stack — all bound to the wizard engine.
/// </summary>
public sealed class WizardShellViewModel : ObservableObject
{
    /// <summary>
    /// The width below which the gutters narrow — the threshold
    /// <see cref="ScreenPadding"/> counts against.
    /// </summary>
    public const double NarrowBelow = 900.0;

    /// <summary>
    /// The page's spacing as a function of the width decorating it — the same
    /// rule <see cref="ScreenPadding"/> applies to the window, for a page that
    /// is no window: a page binds it to its own measured width, so a narrowed
    /// inner area narrows the gutters even though the window width has not changed.
    /// </summary>
    public static IMultiValueConverter ScreenPaddingFor { get; } = new PaddingForWidth();

    /// <summary>
    /// Takes a flag in values[0] and an optional width in values[1]. Any flag other than boolean
    /// true gives zero padding.
    /// </summary>
    private sealed class PaddingForWidth : IMultiValueConverter
    {
        public object? Convert(IList<object?>? values, Type targetType, object? parameter, CultureInfo? culture)
        {
            if (values == null || values.Count < 1 || values[0] is not true)
            {
                return default(Thickness);
            }

            // A missing, non-double or non-positive width counts as unbounded, so the wide gutters
            // apply. For example, [true, 1200.0] gives 40/24/40/0, [true, 640.0] gives 24/24/24/0,
            // and [true] or [true, 0.0] gives 40/24/40/0.
            var width = values.Count == 2 && values[1] is double w && w > 0
                ? w
                : double.PositiveInfinity;
            return SetupPadding(width);
        }
    }

    /// <summary>
    /// Kept as RelayCommand so NotifyCanExecuteChanged can be raised; the public surface sees only
    /// ICommand.
    /// </summary>
    private readonly RelayCommand<WizardStepMark?> _goBackTo;
    /// <summary>
    /// The current step's presentation, or null when that step does not implement
    /// IWizardStepChrome. Every derived property then falls back to its default. Follow swaps this
    /// field and moves the PropertyChanged subscription with it.
    /// </summary>
    private IWizardStepChrome? _chrome;

    public WizardShellViewModel(WizardViewModel wizard, JobActivityViewModel activity, StatusAreaViewModel status, bool hosted = false)
    {
        ArgumentNullException.ThrowIfNull(wizard);
        ArgumentNullException.ThrowIfNull(activity);
        ArgumentNullException.ThrowIfNull(status);

        Wizard = wizard;
        Activity = activity;
        Status = status;
        // Hosted frames draw neither their own nav nor footer extras. Almost every presentation
        // property below checks this flag first.
        DrawsItsOwnNav = !hosted;

        // The marks ride the wizard's own node count.
        Marks = [.. wizard.Nodes.Select(node => new WizardStepMark(node, wizard.Nodes.Count))];
        // GoBackTo repeats CanGoBackTo, so a direct Execute cannot bypass the guard.
        _goBackTo = new RelayCommand<WizardStepMark?>(GoBackTo, CanGoBackTo);

        // Follow runs here for the step that is already current, because no CurrentStep change
        // will ever arrive for it.
        wizard.PropertyChanged += OnWizardChanged;
        Follow(wizard.CurrentStep);
    }

    /// <summary>
    /// Whether this frame is the screen's own, so the nav band and footer are
    /// the shell's to draw and the screen spans the window; false inside an
    /// embedding surface, whose own chrome is the only controls.
    /// </summary>
    public bool DrawsItsOwnNav { get; }

    /// <summary>
    /// The spacing the window rather than any one page owes its content; none
    /// inside an embedding surface.
    /// </summary>
    public Thickness ScreenPadding => DrawsItsOwnNav ? SetupPadding(double.PositiveInfinity) : default;

    /// <summary>
    /// At or above NarrowBelow the side gutters are 40, and below it they are 24; the top is always
    /// 24 and the bottom 0. For example, 900 gives 40 and 899 gives 24. ScreenPadding always passes
    /// an unbounded width, so it yields the wide form.
    /// </summary>
    private static Thickness SetupPadding(double width)
        => width >= NarrowBelow
            ? new Thickness(40, 24, 40, 0)
            : new Thickness(24, 24, 24, 0);

    public WizardViewModel Wizard { get; }

    // Background activity (jobs) stays visible across every step, including
    // Running — so it's not gated by the wizard.
    public JobActivityViewModel Activity { get; }

    // The same placement for transient notices (toasts): one stack, one spot,
    // whatever the screen.
    public StatusAreaViewModel Status { get; }

    /// <summary>
    /// One mark per step, drawn in step order along the spine — the wizard's
    /// own nodes, in the order the flow runs them; which style a mark draws in
    /// (done / current / ahead) reads that node's state.
    /// </summary>
    public IReadOnlyList<WizardStepMark> Marks { get; }

    /// <summary>
    /// Jump back to the step a mark stands for.
    /// </summary>
    public ICommand GoBackToCommand => _goBackTo;

    /// <summary>
    /// The centred content: the current step's screen, or the step itself
    /// when it presents no screen of its own.
    /// </summary>
    public object StepScreen => _chrome?.Screen ?? Wizard.CurrentStep;

    /// <summary>
    /// The navbar's back arrow — the screen's own stance
    /// (<see cref="IWizardStepChrome.OffersBack"/>), joined with backing
    /// up being permitted at all.
    /// </summary>
    public bool ShowsBackAtStart => DrawsItsOwnNav && Wizard.CanGoBack && (_chrome?.OffersBack ?? true);

    /// <summary>
    /// The back alternative that lives beside the forward arrow — hosted, where
    /// a back arrow at the window's edge would reach past the step rather than
    /// return to it.
    /// </summary>
    public bool ShowsBackBesideForward => !DrawsItsOwnNav && Wizard.CanGoBack;

    /// <summary>
    /// Why the arrow would do nothing, for the tooltip's trailing line;
    /// <c>null</c> when no back arrow is shown.
    /// </summary>
    public string? BackHeldNote => ShowsBackAtStart || ShowsBackBesideForward
        ? Wizard.BackHeldReason
        : null;

    /// <summary>
    /// The forward arrow's face, from the screen's presentation
    /// (<see cref="IWizardStepChrome.ForwardIsAccent"/>); always accent when hosted.
    /// </summary>
    public bool ForwardIsAccent => !DrawsItsOwnNav || (_chrome?.ForwardIsAccent ?? true);

    /// <summary>
    /// Tooltip line for a blocked proceed: the screen's <i>what</i>
    /// (<see cref="IWizardStepChrome.ForwardNote"/>), or <c>null</c> when the
    /// wizard reports its own <i>why</i>.
    /// </summary>
    public string? ForwardNote => DrawsItsOwnNav && Wizard.NextBlockedReason == null
        ? _chrome?.ForwardNote
        : null;

    /// <summary>
    /// The screen's footer choice, promoted to the shell; null for a screen
    /// with none, or while hosted.
    /// </summary>
    public WizardFooterChoice? FooterChoice => DrawsItsOwnNav ? _chrome?.FooterChoice : null;

    /// <summary>
    /// The screen's footer action, promoted to the shell — rendered beside the
    /// forward arrow; null for a screen with none, or while hosted.
    /// </summary>
    public WizardFooterAction? FooterAction => DrawsItsOwnNav ? _chrome?.FooterAction : null;

    /// <summary>
    /// The screen's quieter footer action, promoted like
    /// <see cref="FooterAction"/> — rendered as a secondary beside it.
    /// </summary>
    public WizardFooterAction? FooterQuietAction => DrawsItsOwnNav ? _chrome?.FooterQuietAction : null;

    /// <summary>
    /// The screen's footer recommendation line, promoted to the shell; null
    /// for a screen with none, or while hosted.
    /// </summary>
    public string? Recommendation => DrawsItsOwnNav ? _chrome?.Recommendation : null;

    /// <summary>
    /// The footer's margin: a small clear above the action row while hosted.
    /// </summary>
    public Thickness FooterMargin => DrawsItsOwnNav ? new Thickness(0, 0, 0, 0) : new Thickness(0, 8, 0, 0);

    /// <summary>
    /// The divider over the footer row — drawn on the shell's own band, clear
    /// on a hosted tab.
    /// </summary>
    public Thickness FooterRule => DrawsItsOwnNav ? new Thickness(0, 1, 0, 0) : default;

    /// <summary>
    /// The action row's minimum height: reserved on the shell's own band, none
    /// while hosted.
    /// </summary>
    public double FooterMinHeight => DrawsItsOwnNav ? 64 : 0;

    // --- Internals ---------------------------------------------------------

    private void GoBackTo(WizardStepMark? mark)
    {
        // Executing the command without asking CanExecute first lands here too. A null or
        // no-longer-allowed mark is ignored.
        if (mark == null || !CanGoBackTo(mark))
        {
            return;
        }

        // The move goes through the wizard's own GoToCommand. The resulting step change returns
        // through OnWizardChanged and Follow rather than being applied here.
        Wizard.GoToCommand.Execute(mark.Node);
    }

    /// <summary>
    /// Only marks before the current index qualify. With CurrentIndex 3, marks at indices 0 to 2
    /// can act and the rest cannot. A hosted frame, a screen that withholds back, or a held back
    /// reason refuses every mark, matching ShowsBackAtStart.
    /// </summary>
    private bool CanGoBackTo(WizardStepMark? mark)
    {
        // A mark must honour what the back arrow already refuses.
        return mark != null
            && DrawsItsOwnNav
            && mark.Node.Index < Wizard.CurrentIndex
            && (_chrome?.OffersBack ?? true)
            && Wizard.BackHeldReason == null
            && Wizard.GoToCommand.CanExecute(mark.Node);
    }

    /// <summary>
    /// Translates wizard property names into this model's dependent properties. Names not listed
    /// change nothing shown here.
    /// </summary>
    private void OnWizardChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(WizardViewModel.CurrentStep):
                // A new step means new chrome, and Follow re-raises every chrome-derived property.
                Follow(Wizard.CurrentStep);
                break;
            case nameof(WizardViewModel.CanGoBack):
            case nameof(WizardViewModel.BackHeldReason):
            case nameof(WizardViewModel.CurrentIndex):
                // CurrentIndex is in this group because CanGoBackTo compares mark indices against
                // it. The mark command's enabled state must refresh with it.
                OnPropertyChanged(nameof(ShowsBackAtStart));
                OnPropertyChanged(nameof(ShowsBackBesideForward));
                OnPropertyChanged(nameof(BackHeldNote));
                _goBackTo.NotifyCanExecuteChanged();
                break;
            case nameof(WizardViewModel.NextBlockedReason):
                // ForwardNote shows the screen's note only while the wizard has no blocked reason
                // of its own.
                OnPropertyChanged(nameof(ForwardNote));
                break;
        }
    }

    /// <summary>
    /// Re-attach to the current step's screen presentation: a screen implementing
    /// <see cref="IWizardStepChrome"/> decides its own back arrow, forward face, note,
    /// screen content and footer pick; any other screen takes the defaults.
    /// </summary>
    private void Follow(IWizardStep step)
    {
        // Detach from the previous step first. Otherwise its later changes would still raise this
        // model's properties for a screen no longer shown.
        if (_chrome is not null)
        {
            _chrome.PropertyChanged -= OnChromeChanged;
        }

        // A step that does not implement IWizardStepChrome leaves _chrome null, and the defaults
        // take over.
        _chrome = step as IWizardStepChrome;
        if (_chrome is not null)
        {
            _chrome.PropertyChanged += OnChromeChanged;
        }

        // Every property that reads _chrome may have changed at once, so all of them are raised,
        // along with the mark command's enabled state.
        OnPropertyChanged(nameof(StepScreen));
        OnPropertyChanged(nameof(ShowsBackAtStart));
        OnPropertyChanged(nameof(ShowsBackBesideForward));
        OnPropertyChanged(nameof(BackHeldNote));
        OnPropertyChanged(nameof(ForwardIsAccent));
        OnPropertyChanged(nameof(ForwardNote));
        OnPropertyChanged(nameof(FooterChoice));
        OnPropertyChanged(nameof(FooterAction));
        OnPropertyChanged(nameof(FooterQuietAction));
        OnPropertyChanged(nameof(Recommendation));
        _goBackTo.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Routes each chrome property to the shell property that reads it. Unlisted names are ignored.
    /// </summary>
    private void OnChromeChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // OffersBack feeds ShowsBackAtStart, which BackHeldNote reads in turn. It also feeds
            // CanGoBackTo, so all three are refreshed.
            case nameof(IWizardStepChrome.OffersBack):
                OnPropertyChanged(nameof(ShowsBackAtStart));
                OnPropertyChanged(nameof(BackHeldNote));
                _goBackTo.NotifyCanExecuteChanged();
                break;
            case nameof(IWizardStepChrome.ForwardIsAccent):
                OnPropertyChanged(nameof(ForwardIsAccent));
                break;
            case nameof(IWizardStepChrome.ForwardNote):
                OnPropertyChanged(nameof(ForwardNote));
                break;
            case nameof(IWizardStepChrome.Screen):
                OnPropertyChanged(nameof(StepScreen));
                break;
            case nameof(IWizardStepChrome.FooterChoice):
                OnPropertyChanged(nameof(FooterChoice));
                break;
            case nameof(IWizardStepChrome.FooterAction):
                OnPropertyChanged(nameof(FooterAction));
                break;
            case nameof(IWizardStepChrome.FooterQuietAction):
                OnPropertyChanged(nameof(FooterQuietAction));
                break;
            case nameof(IWizardStepChrome.Recommendation):
                OnPropertyChanged(nameof(Recommendation));
                break;
        }
    }
}
