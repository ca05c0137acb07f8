/*
 * Declares what a step's screen can ask of the shared frame: back visibility, forward face and
 * note, middle content, and footer picker, actions and recommendation. It also defines the
 * observable objects a footer is built from. The shell reads these members live and re-raises its
 * own properties when the screen raises their names, so a screen must notify for any member it
 * changes. FooterQuietAction and Recommendation have default implementations that return null, so
 * a screen may leave them out. The choice and action objects are owned and mutated by the screen,
 * while the frame only binds them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Navigation;

/// <summary>
/// A screen's own presentation of the shared wizard frame.
///
/// <para>
/// The wizard *engine* (<see cref="WizardViewModel"/>) owns navigation —
/// order, position, whether a proceed is allowed. But how a step looks and
/// what the frame asks of it — whether back is offered, what the proceed
/// arrow says, what the footer carries — is a property of the *screen*.
/// A screen that implements <see cref="IWizardStepChrome"/> says what its
/// frame should give it; any other screen takes the frame's defaults.
/// </para>
/// </summary>
public interface IWizardStepChrome : INotifyPropertyChanged
{
    /// <summary>Whether the frame shows its back arrow at all while this step
    /// holds. The wizard's <see cref="WizardViewModel.CanGoBack"/> still gates.</summary>
    public bool OffersBack { get; }

    /// <summary>
    /// The tooltip line for a proceed the screen refuses, wording its own
    /// action, or <c>null</c> for the frame's default.
    /// </summary>
    public string? ForwardNote { get; }

    /// <summary>
    /// Whether the forward arrow presents as the frame's accent face, or a
    /// plain one where accent would mislead.
    /// </summary>
    public bool ForwardIsAccent { get; }

    /// <summary>The content of the frame's middle: normally the screen itself.</summary>
    public object Screen { get; }

    /// <summary>
    /// The footer's inline choice: a picker rendered from its options and its
    /// selected index. <c>null</c> for a screen with nothing to choose.
    /// </summary>
    public WizardFooterChoice? FooterChoice { get; }

    /// <summary>
    /// An optional footer action — rendered beside the forward arrow, ghost when
    /// <c>IsPrimary</c> is false. <c>null</c> for a screen without one.
    /// </summary>
    public WizardFooterAction? FooterAction { get; }

    /// <summary>
    /// An optional quieter secondary footer action — a plain borderless
    /// affordance rendered beside <see cref="FooterAction"/>.
    /// <c>null</c> where a screen needs none.
    /// </summary>
    public WizardFooterAction? FooterQuietAction => null;

    /// <summary>
    /// A one-line next-step recommendation rendered between the picker and the
    /// actions; <c>null</c> where a screen has none.
    /// </summary>
    public string? Recommendation => null;
}

/// <summary>
/// A footer's inline choice, rendered and driven from the screen as observable
/// data (<see cref="SelectedIndex"/>) rather than through a picker control's own
/// API.
/// </summary>
public sealed partial class WizardFooterChoice : ObservableObject
{
    /// <summary>
    /// The name must contain non-whitespace text. The options list must be non-null but may be
    /// empty.
    /// </summary>
    public WizardFooterChoice(string name, IReadOnlyList<string> options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(options);

        Name = name;
        Options = options;
    }

    public string Name { get; }

    /// <summary>The options, rendered in order.</summary>
    public IReadOnlyList<string> Options { get; }

    /// <summary>
    /// Starts at 0, the first option. The generated SelectedIndex property raises change
    /// notifications, so the screen and the picker see each other's changes.
    /// </summary>
    [ObservableProperty]
    private int _selectedIndex;

    /// <summary>
    /// Starts visible; the screen can hide the picker without removing it from its chrome.
    /// </summary>
    [ObservableProperty]
    private bool _isShown = true;
}

/// <summary>
/// A footer action's face and behaviour, owned by the screen. <see cref="Label"/>
/// is observable, so a label that changes while the screen is visible — the
/// ETW step's Generate ⇄ Retry — shows at once.
/// </summary>
public sealed partial class WizardFooterAction : ObservableObject
{
    /// <summary>
    /// The command is fixed for the action's lifetime. Only its face changes afterwards: label,
    /// visibility, held reason and primary flag.
    /// </summary>
    public WizardFooterAction(ICommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        Command = command;
    }

    public ICommand Command { get; }

    /// <summary>
    /// Starts empty, so a screen sets Label before the action is shown.
    /// </summary>
    [ObservableProperty]
    private string _label = string.Empty;

    /// <summary>
    /// Starts visible, like the footer choice.
    /// </summary>
    [ObservableProperty]
    private bool _isShown = true;

    /// <summary>
    /// When the button cannot act, this line explains *why*; <c>null</c> means
    /// the button is ready and no tooltip says otherwise.
    /// </summary>
    [ObservableProperty]
    private string? _heldReason;

    /// <summary>
    /// Whether the button presents as the frame's accent face or its ghost one.
    /// </summary>
    [ObservableProperty]
    private bool _isPrimary;
}
