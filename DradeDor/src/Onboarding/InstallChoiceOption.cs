/*
 * Models one selectable install-scope card whose IsChosen flag is shared by two writers: the view,
 * whose selection reports back through the callback given at construction, and the owning step,
 * which sets the flag through SetChosenByTheStep without triggering that callback. Title, meaning,
 * size and visibility are plain observable display values.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Onboarding;

/// <summary>
/// One install-scope card's state for display and selection.
/// </summary>
public sealed partial class InstallChoiceOption : ObservableObject
{
    private readonly System.Action<InstallChoiceOption> _chosenByTheOwner;
    private bool _isChosen;
    /// <summary>
    /// Set only while SetChosenByTheStep runs, so the IsChosen setter can tell a step assignment
    /// from an owner's selection.
    /// </summary>
    private bool _settingFromTheStep;

    internal InstallChoiceOption(InstallScope scope, string group, System.Action<InstallChoiceOption> chosenByTheOwner)
    {
        Scope = scope;
        Group = group;
        _chosenByTheOwner = chosenByTheOwner;
    }

    public InstallScope Scope { get; }

    /// <summary>The group this card belongs to.</summary>
    public string Group { get; }

    /// <summary>
    /// Whether this card is drawn chosen. An owner's selection announces back through the owner's
    /// callback, while a programmatic assignment from the step is silent.
    /// </summary>
    public bool IsChosen
    {
        get => _isChosen;
        set
        {
            if (_isChosen == value)
            {
                return;
            }

            _isChosen = value;
            OnPropertyChanged();
            // Only a change to true calls back; clearing a card never does, so a step can deselect
            // the others without a loop.
            if (value && !_settingFromTheStep)
            {
                _chosenByTheOwner(this);
            }
        }
    }

    internal void SetChosenByTheStep(bool chosen)
    {
        // The finally block resets the flag even if a property-changed handler throws, so later
        // owner selections still call back.
        _settingFromTheStep = true;
        try { IsChosen = chosen; }
        finally { _settingFromTheStep = false; }
    }

    /// <summary>
    /// The generator turns each attributed field into a public property that raises
    /// PropertyChanged, such as Title here.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _title = string.Empty;

    /// <summary>The meaning line the card carries.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _meaning = string.Empty;

    /// <summary>The size shown on the card.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _size = string.Empty;

    /// <summary>False when the card is not shown.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isShown = true;
}
