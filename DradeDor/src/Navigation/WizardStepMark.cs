/*
 * Turns one wizard node into the numbered step mark the navbar draws. It derives done, current and
 * ahead flags and a spoken name from the node's state, and re-raises them whenever the node
 * reports a State change.
 */
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Navigation;

/// <summary>
/// One step's drawing on the wizard's own spine — the projection the navbar
/// binds, a sibling object beside the wizard's step list.
///
/// <para>
/// The node already knows its state; the mark adds only what drawing needs —
/// the number (not the zero-based index the engine works in) and which of the
/// three drawings it takes: done, current, or ahead.
/// </para>
/// </summary>
public sealed class WizardStepMark : ObservableObject
{
    /// <summary>
    /// The of parameter is stored as given. The shell passes the wizard's node count, so every mark
    /// reports the same total.
    /// </summary>
    public WizardStepMark(WizardNode node, int of)
    {
        ArgumentNullException.ThrowIfNull(node);

        Node = node;
        Of = of;
        // This handler keeps the mark's derived flags and spoken name in step with the node's
        // state.
        node.PropertyChanged += OnNodeChanged;
    }

    public WizardNode Node { get; }

    public string Title => Node.Title;

    /// <summary>
    /// The step's own number, 1-based — drawn into its disc, and "step 2 of 6"
    /// in the mark's AutomationProperties.Name reads one-based too.
    /// </summary>
    public int Number => Node.Index + 1;

    /// <summary>The number of steps on the spine, for the same spoken position.</summary>
    public int Of { get; }

    /// <summary>Whether this is the spine's first step.</summary>
    public bool IsFirst => Node.Index == 0;

    /// <summary>
    /// A skipped step draws as done. For example, a done third step of six named "Scan" speaks as
    /// "Scan, step 3 of 6, done".
    /// </summary>
    public bool IsDone => Node.IsDone || Node.IsSkipped;

    public bool IsCurrent => Node.IsActive;

    /// <summary>The style a not-yet-reached mark draws in.</summary>
    public bool IsAhead => Node.IsUpcoming;

    /// <summary>The mark's AutomationProperties.Name: title, position, and state.</summary>
    public string SpokenName => IsDone
        ? string.Create(CultureInfo.InvariantCulture, $"{Title}, step {Number} of {Of}, done")
        : IsCurrent
            ? string.Create(CultureInfo.InvariantCulture, $"{Title}, step {Number} of {Of}, current")
            : string.Create(CultureInfo.InvariantCulture, $"{Title}, step {Number} of {Of}");

    private void OnNodeChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only State changes are relayed, so a changed Title or Index is not re-raised.
        if (e is not { PropertyName: nameof(WizardNode.State) })
        {
            return;
        }

        OnPropertyChanged(nameof(IsDone));
        OnPropertyChanged(nameof(IsCurrent));
        OnPropertyChanged(nameof(IsAhead));
        OnPropertyChanged(nameof(SpokenName));
    }
}
