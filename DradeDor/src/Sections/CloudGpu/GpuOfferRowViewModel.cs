/*
 * Wraps one GPU offer as a list row, with text for its price, memory, stock and estimate, and a
 * selection flag that can only stay true for a rentable offer. When the flag turns on, the row
 * passes itself to the callback its owner supplied, so the owner can clear the other rows. An
 * unrentable row switches itself back off without calling back.
 */
namespace DradeDor.Sections.CloudGpu;

using System;
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;

using Calletec.Core.Cloud;
using Calletec.Infrastructure.RunPod.Model;

/// <summary>
/// One model GPU in the list, and whether it is the one the length estimate is based on.
/// </summary>
public sealed partial class GpuOfferRowViewModel : ObservableObject
{
    /// <summary>
    /// Called with this row whenever it becomes selected; when none is given, selecting only
    /// changes the flag.
    /// </summary>
    readonly Action<GpuOfferRowViewModel> _onSelected;

    /// <summary>
    /// Backing field for the generated IsSelected property. Writing the field directly in the
    /// constructor sets the starting value without running OnIsSelectedChanged, so no callback
    /// fires while the row is being built.
    /// </summary>
    [ObservableProperty]
    bool _isSelected;

    public GpuOfferRowViewModel(GpuOffer offer, bool isSelected, Action<GpuOfferRowViewModel>? onSelected = null,
        RunPodAvailability stock = RunPodAvailability.Unknown)
    {
        ArgumentNullException.ThrowIfNull(offer);

        Offer = offer;
        _onSelected = onSelected;
        // A row whose offer cannot rent never starts selected, whatever isSelected says.
        _isSelected = isSelected && offer.CanRent;
        Stock = stock;
    }

    /// <summary>
    /// The reported spot stock for this model; unknown when there is no reading.
    /// </summary>
    public RunPodAvailability Stock { get; }

    /// <summary>
    /// The stock as short text.
    /// </summary>
    public string StockText => Stock switch
    {
        RunPodAvailability.Lots => "Plenty free",
        RunPodAvailability.Some => "Some free",
        RunPodAvailability.Few => "Few free",
        RunPodAvailability.None => "None free right now",
        _ => "Stock not known",
    };

    /// <summary>
    /// <c>true</c> when this model reported no free capacity - offered, but not rentable this minute.
    /// </summary>
    public bool HasNoneFree => Stock == RunPodAvailability.None;

    /// <summary>
    /// The card's price per hour, or a dash when it has none.
    /// </summary>
    /// <remarks>
    /// Formatted in <c>CultureInfo.InvariantCulture</c>.
    /// </remarks>
    public string Price => Offer.Gpu.PricePerHour is { } price
        ? string.Create(CultureInfo.InvariantCulture, $"${price:0.00}/hr")
        : "—";

    public GpuOffer Offer { get; }

    public string Id => Offer.Gpu.Id;

    /// <summary>
    /// The model's name and nothing else.
    /// </summary>
    public string DisplayName => Offer.Gpu.Name;

    /// <summary>
    /// The offer's estimate line, surfaced here verbatim from <see cref="GpuOffer.Estimate"/>.
    /// </summary>
    public string Estimate => Offer.Estimate;

    /// <summary>
    /// Fit memory in megabytes, shown in gigabytes with at most one decimal in the user's culture;
    /// for example, 24576 MB gives "24 GB" and 12800 MB gives "12.5 GB".
    /// </summary>
    public string Memory => (Offer.Fit.MemoryMb / 1024.0).ToString("0.#", CultureInfo.CurrentCulture) + " GB";

    public string? RefusalReason => Offer.RentRefusalReason;

    /// <summary>
    /// Available when the offer can be rented; otherwise withheld with the refusal reason, or the estimate
    /// when no reason is given.
    /// </summary>
    public DradeDor.Navigation.Availability Selectability =>
        Offer.CanRent
            ? DradeDor.Navigation.Availability.Available
            : DradeDor.Navigation.Availability.Withheld(Offer.RentRefusalReason ?? Offer.Estimate);

    /// <summary>
    /// <c>true</c> when the offer cannot be rented.
    /// </summary>
    public bool IsDisabled => !Offer.CanRent;

    /// <summary>
    /// Runs after IsSelected changes. Turning it on for an unrentable offer is undone at once, and
    /// that reset re-enters here with false and does nothing more. Only turning on a rentable row
    /// reaches the callback.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        if (value && !Offer.CanRent)
        {
            IsSelected = false;
            return;
        }

        if (value)
        {
            _onSelected?.Invoke(this);
        }
    }
}
