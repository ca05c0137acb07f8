/*
 * Wraps one GpuChoice as a drop-down row, copying the card's index, name and memory together with
 * the suitability verdict and reason. Selecting a row goes through a hand-written setter that
 * refuses unsuitable cards and reports a newly chosen row to its owner through a callback.
 * ShowAsSelected lets the owner mark a row without triggering that callback.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Calletec.Core.Hardware;

namespace DradeDor.Onboarding;

/// <summary>
/// One graphics card the user is choosing among, and whether setup would take it.
/// </summary>
public sealed partial class GpuChoiceRowViewModel : ObservableObject, IMachineChoiceEntry
{
    /// <summary>
    /// Called only when a suitable row goes from unselected to selected through IsSelected; null
    /// means nobody is told.
    /// </summary>
    private readonly Action<GpuChoiceRowViewModel>? _chosen;
    private bool _isSelected;

    public GpuChoiceRowViewModel(GpuChoice choice, Action<GpuChoiceRowViewModel>? chosen = null)
    {
        ArgumentNullException.ThrowIfNull(choice);

        _chosen = chosen;
        Index = choice.Card.Index;
        Name = choice.Card.Name;
        TotalMb = choice.Card.TotalMb;
        Reason = choice.Reason;
        Recommended = choice.Recommended;
        Selectable = choice.Suitable;
    }

    public int Index { get; }

    public string Name { get; }

    public override string ToString() => Name;

    /// <summary>
    /// Megabytes. Memory divides by 1024 and rounds to whole gigabytes, so 8192 shows as 8 GB and
    /// 6000 (about 5.86) as 6 GB.
    /// </summary>
    public int TotalMb { get; }

    /// <summary>Why a card that cannot be chosen was left out.</summary>
    public string? Reason { get; }

    public bool Recommended { get; }

    /// <summary>Whether this card can be the one setup prepares.</summary>
    public bool Selectable { get; }

    /// <summary>
    /// Whether a row can be chosen; see <see cref="IMachineChoiceEntry"/>.
    /// </summary>
    public bool CanBePicked => Selectable;

    public bool IsSelected
    {
        get => _isSelected;

        // Written by hand: a card that cannot be chosen refuses the selection, and choosing
        // one tells the owner.
        set
        {
            // Refusing re-raises the notification so the view falls back to the stored value.
            if (value && !Selectable)
            {
                OnPropertyChanged(nameof(IsSelected));
                return;
            }

            // SetProperty returns false when nothing changed, so selecting an already selected row
            // does not call the owner again, and deselecting never does.
            if (SetProperty(ref _isSelected, value) && value)
            {
                _chosen?.Invoke(this);
            }
        }
    }

    /// <summary>The card's memory, already formatted for the drop-down.</summary>
    public string Memory => string.Create(
        CultureInfo.InvariantCulture, $"{TotalMb / 1024.0:F0} GB");

    /// <summary>The drop-down says <c>Recommended</c> against the recommended card.</summary>
    public string RecommendedLabel =>
        Recommended ? "Recommended" : string.Empty;

    /// <summary>One line for the drop-down.</summary>
    public string Label => $"{Name} ({Memory})";

    /// <summary>
    /// Builds the selection from the card's index, name and memory, the values setup needs.
    /// </summary>
    public GpuSelection ToSelection() => new(Index, Name, TotalMb);

    /// <summary>
    /// Sets the field and raises the notification without invoking _chosen, so the owner can mark a
    /// row without being called back; a card that cannot be chosen is left unselected.
    /// </summary>
    internal void ShowAsSelected()
    {
        if (Selectable)
        {
            SetProperty(ref _isSelected, true, nameof(IsSelected));
        }
    }
}
