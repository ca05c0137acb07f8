/*
 * Backs the Settings graphics card picker. LoadAsync reads the machine's cards, fills a
 * display-only adapter list and the ranked choice rows, and puts the stored choice back into the
 * picker without saving it. Setting Selected saves the row through the selection store at once. If
 * the save is refused, the picker snaps back to the stored card and, when a notice box was given,
 * says why. CardFor is the single rule for matching a stored selection to this machine's rows,
 * both on load and after a refusal.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Controls;
using DradeDor.Onboarding;
using DradeDor.Sections.Machine;
using Calletec.Core.Hardware;
using Calletec.Infrastructure.Hardware;

namespace DradeDor.Sections.Settings;

/// <summary>
/// The graphics card Settings offers to change: the same picker the setup wizard shows
/// on a machine that has more than one card, over the same inventory and the same record.
/// </summary>
public sealed class GraphicsCardSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Used as the notice body when a save is refused.
    /// </summary>
    internal const string CardNotSavedRefusal =
        "Calletec could not save which graphics card to use, so the card shown is still the one in use. "
        + "Allow it to write to its settings folder, then choose again.";

    private readonly IMachineCardInventory _inventory;
    private readonly IGpuSelectionStore _store;
    private readonly INoticeBox? _notice;
    private bool _hasChoice;
    private GpuChoiceRowViewModel? _selected;
    private string _inUse = string.Empty;

    /// <param name="notice">
    /// Optional: where a refused save is told to the person; without it nothing is shown.
    /// </param>
    public GraphicsCardSettingsViewModel(IMachineCardInventory inventory, IGpuSelectionStore store,
        INoticeBox? notice = null)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(store);
        _inventory = inventory;
        _store = store;
        _notice = notice;
    }

    /// <summary>
    /// One line per adapter, so the name on the card the person picks below has somewhere
    /// to check itself against. Display-only: picking is the <see cref="Cards"/> list's job.
    /// </summary>
    public ObservableCollection<GraphicsCardAdapterRowViewModel> Adapters { get; } = [];

    /// <summary>The shared picker's rows, exactly as the wizard offers them.</summary>
    public ObservableCollection<GpuChoiceRowViewModel> Cards { get; } = [];

    /// <summary>
    /// Whether choosing a card is worth asking at all; when it is not, the page keeps the
    /// rows out of sight.
    /// </summary>
    public bool HasChoice
    {
        get => _hasChoice;
        private set => SetProperty(ref _hasChoice, value);
    }

    /// <summary>What the page names as the current choice, in one plain phrase.</summary>
    public string InUse
    {
        get => _inUse;
        private set => SetProperty(ref _inUse, value);
    }

    /// <summary>
    /// The picker's selection: the stored card, or the recommendation when nothing is stored.
    /// Writing persists immediately and ignores a row that is not selectable.
    /// </summary>
    public GpuChoiceRowViewModel? Selected
    {
        get => _selected;
        set
        {
            // An unselectable row is dropped without any change notification.
            if (value is not null && !value.Selectable)
            {
                return;
            }

            // No change, or clearing to null, saves nothing. Only a new non-null row reaches the
            // store.
            if (!SetProperty(ref _selected, value) || value is null)
            {
                return;
            }

            var chosen = value.ToSelection();
            // Success needs both the store's answer and a read-back that compares equal. A store
            // that reports success but holds something else still counts as refused.
            if (_store.TrySetSelection(chosen) && _store.Selection == chosen)
            {
                InUse = value.Label;
                return;
            }

            // A card that was not stored does not become the one in use; the page goes back
            // to the stored one and says why.
            _selected = CardFor(_store.Selection);
            // Raised by hand because the fallback went straight into the field, bypassing this
            // setter. The fallback is therefore not saved again and cannot loop into another
            // refusal.
            OnPropertyChanged(nameof(Selected));
            _notice?.Show(Notice.DeadEnd("That did not go through", CardNotSavedRefusal));
        }
    }

    public string PickerTitle { get; } = "Graphics card";

    /// <summary>
    /// Reads the machine again each time the page is shown: a card can appear or vanish
    /// between visits. A failed read shows no cards; a cancelled one leaves the page as it was.
    /// </summary>
    public async Task LoadAsync()
    {
        IReadOnlyList<GpuInfo> found;
        try
        {
            // Resumes on the caller's context, where the bound collections are changed.
            found = await _inventory.ReadAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            // Any other failure empties the page, so no card from an earlier visit stays on show.
            Clear();
            return;
        }

        Adapters.Clear();
        foreach (var gpu in found)
        {
            // Memory is shown in whole gigabytes with invariant formatting: 10000 MB is 9.77 and
            // shows as "10 GB".
            Adapters.Add(new GraphicsCardAdapterRowViewModel(
                gpu.Name,
                string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{gpu.TotalMb / 1024.0:F0} GB")));
        }

        var candidates = found.Select(gpu => new GpuCandidate(
            gpu.Index, gpu.Name, gpu.TotalMb, gpu.FreeMb, gpu.ComputeCapability, gpu.DrivesADisplay)).ToList();
        Cards.Clear();
        foreach (var choice in GpuSuitability.Rank(candidates))
        {
            Cards.Add(new GpuChoiceRowViewModel(choice));
        }

        // Set from all candidates, so HasChoice can be false even when Cards holds rows.
        HasChoice = GpuSuitability.WorthAsking(candidates);
        var stored = CardFor(_store.Selection);
        // The stored card goes straight into the field, so loading never writes it back to the
        // store.
        _selected = stored;
        OnPropertyChanged(nameof(Selected));
        // Falls back to the first adapter's name, or to empty when the machine reported no cards.
        InUse = stored?.Label ?? Adapters.FirstOrDefault()?.Name ?? string.Empty;
    }

    private void Clear()
    {
        Adapters.Clear();
        Cards.Clear();
        HasChoice = false;
        InUse = string.Empty;
        _selected = null;
        OnPropertyChanged(nameof(Selected));
    }

    /// <summary>
    /// Which row of this machine the stored selection denotes — never by index alone: a card
    /// name or memory figure that differs denotes a different card. Without a match, the
    /// recommended selectable row, then any selectable row, then the first.
    /// </summary>
    private GpuChoiceRowViewModel? CardFor(GpuSelection? stored)
        => Cards.FirstOrDefault(card => stored is not null
            && card.Index == stored.Index
            && string.Equals(card.Name, stored.Name, StringComparison.Ordinal)
            && card.TotalMb == stored.TotalMb
            && card.Selectable)
        ?? Cards.FirstOrDefault(card => card.Recommended && card.Selectable)
        ?? Cards.FirstOrDefault(card => card.Selectable)
        ?? Cards.FirstOrDefault();
}
