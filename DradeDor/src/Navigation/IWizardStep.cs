/*
 * The wizard engine's contract with a step: an id and title, a one-time Initialize, Enter on every
 * arrival (with the direction it came from), Validate for whether Forward may proceed, Leave for
 * the step's own say over a departure, and ShouldSkip for a step with nothing to ask. A step that
 * changes its answer to Validate raises IWizardNavigationSignal.NavigationChanged.
 */
namespace DradeDor.Navigation;

/// <summary>The way a step is arrived at or left.</summary>
public enum WizardDirection
{
    Forward,
    Back,
}

/// <summary>One page of a <see cref="WizardViewModel"/>.</summary>
public interface IWizardStep
{
    public string Id { get; }

    public string Title { get; }

    /// <summary>Called once, before the step is first entered.</summary>
    public void Initialize();

    /// <summary>Called on every arrival at the step.</summary>
    public void Enter(WizardDirection direction);

    /// <summary>Whether Forward may leave the step, and why not.</summary>
    public WizardValidation Validate();

    /// <summary>The step's verdict on a departure in <paramref name="direction"/>.</summary>
    public LeaveVerdict Leave(WizardDirection direction);

    /// <summary>True when the step has nothing to ask and is passed over in both directions.</summary>
    public bool ShouldSkip();
}

/// <summary>A step whose Back/Next state can change while it is shown.</summary>
public interface IWizardNavigationSignal
{
    public event EventHandler? NavigationChanged;
}

/// <summary>Whether a step lets Forward proceed; <see cref="Reason"/> says why not.</summary>
public readonly record struct WizardValidation(bool CanAdvance, string? Reason)
{
    public static WizardValidation Valid => new(true, null);

    public static WizardValidation Blocked(string reason) => new(false, reason);
}

/// <summary>What a step answers when the wizard would leave it.</summary>
public enum LeaveOutcome
{
    /// <summary>The move goes ahead.</summary>
    Allow,
    /// <summary>The wizard stays; the step moves on itself later (or the user retries).</summary>
    Hold,
    /// <summary>The wizard stays, and the reason is shown.</summary>
    Veto,
}

/// <summary>A step's verdict on a departure.</summary>
public readonly record struct LeaveVerdict(LeaveOutcome Outcome, string? Reason)
{
    public static LeaveVerdict Allow => new(LeaveOutcome.Allow, null);

    public static LeaveVerdict Hold => new(LeaveOutcome.Hold, null);

    public static LeaveVerdict Veto(string reason) => new(LeaveOutcome.Veto, reason);

    public bool IsAllowed => Outcome == LeaveOutcome.Allow;
}
