/*
 * Builds the row list from the ranked offers, gives each row its card's stock reading, and keeps
 * exactly one rentable row selected. Every row reports its selection through OnRowSelected, which
 * clears the other rows' flags and updates Selected. A user picking a row and the constructor's
 * default pick therefore follow the same path.
 */
namespace DradeDor.Sections.CloudGpu;

using System;
using System.Collections.Generic;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;

using Calletec.Core.Cloud;
using Calletec.Core.Training;
using Calletec.Infrastructure.RunPod.Model;

/// <summary>
/// The card list as a view model.
///
/// Holds the rows in <see cref="GpuOfferPolicy.Rank"/>'s order and keeps the one the estimate is based on marked
/// as <c>IsSelected</c>.
/// </summary>
public sealed class GpuPickerViewModel : ObservableObject
{
    GpuOfferRowViewModel? _selected;

    public GpuPickerViewModel(IBaseModelProfile profile, int resolution, IEnumerable<RentableGpu> cards,
        IReadOnlyDictionary<string, RunPodAvailability>? stock = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(cards);

        Profile = profile;
        Resolution = resolution;

        // The policy's rank is the list's order.
        var ranked = GpuOfferPolicy.Rank(profile, resolution, cards);
        var rows = new List<GpuOfferRowViewModel>(ranked.Count);
        foreach (var offer in ranked)
        {
            // No reading for an offer stays Unknown.
            var marked = stock?.TryGetValue(offer.Gpu.Id, out var reading) == true
                ? reading
                : RunPodAvailability.Unknown;
            rows.Add(new GpuOfferRowViewModel(offer, isSelected: false, onSelected: OnRowSelected, stock: marked));
        }

        Rows = rows;

        // The first rentable row in rank order is the default; when no row can rent, Selected
        // stays null.
        var first = rows.FirstOrDefault(row => row.Offer.CanRent);
        if (first is not null)
        {
            OnRowSelected(first);
        }
    }

    public IBaseModelProfile Profile { get; }

    public int Resolution { get; }

    public IReadOnlyList<GpuOfferRowViewModel> Rows { get; }

    /// <summary>
    /// The card the length estimate is based on; <c>null</c> only when no card can rent.
    /// </summary>
    public GpuOfferRowViewModel? Selected
    {
        get => _selected;
        private set
        {
            // Choosing the same row again raises no change notice, so the nested call that
            // OnRowSelected can trigger notifies only once.
            if (ReferenceEquals(_selected, value))
            {
                return;
            }

            _selected = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Setting the chosen row's flag from false to true fires its change handler, which calls back
    /// here. That nested pass sets the same flags and Selected, so the outer pass then finds
    /// nothing left to change.
    /// </summary>
    void OnRowSelected(GpuOfferRowViewModel row)
    {
        foreach (var candidate in Rows)
        {
            candidate.IsSelected = ReferenceEquals(candidate, row);
        }

        Selected = row;
    }
}
