/*
 * Picks a tile size ("band") for the new-likeness gallery from a list of candidates, so that
 * twelve whole tiles show in the space available. Choose and ChooseFilling score each band by the
 * whole tiles it shows. They keep the last band that reaches twelve, or else the band that shows
 * the most. Choose counts a fixed-pitch grid through TilesShownWhole, while ChooseFilling sizes
 * each tile to the panel's width through the view model. The two one-row helpers walk the list
 * from its end and return the first band whose single row fits the height, both through
 * OneWholeRowFits. Everything is static, and no state is kept.
 */
using System;
using System.Collections.Generic;
using DradeDor.Sections.NewLikeness.Views;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// Chooses the gallery's largest tile band under which twelve whole tiles show.
/// </summary>
/// <remarks>
/// A band that cannot show twelve whole tiles — a window too short or too
/// narrow for a 4x3 grid at that tile size — falls back to the smaller bands.
/// </remarks>
public static class GalleryFit
{
    /// <summary>The fixed tile count of the new-likeness gallery.</summary>
    public const int WantedTiles = 12;

    /// <summary>
    /// Returns the largest candidate band that shows every tile whole.
    /// </summary>
    public static int Choose(IReadOnlyList<int> bands, double availableHeight, double availableWidth,
        double rowChrome, double columnChrome)
    {
        ArgumentNullException.ThrowIfNull(bands);
        if (bands.Count == 0) throw new ArgumentException("At least one band is required.", nameof(bands));

        // Degenerate geometry — the gallery is not laid out yet, or the window is
        // being resized to nothing — and no band is worse than the others.
        if (availableHeight <= 0 || availableWidth <= 0) return bands[0];

        // chosenWhole starts at -1, so the first band is always taken by one branch or the other,
        // even when it shows no whole tile (0 > -1).
        int chosen = bands[0];
        int chosenWhole = -1;
        foreach (int band in bands)
        {
            int whole = TilesShownWhole(band, availableHeight, availableWidth, rowChrome, columnChrome);
            // A band that reaches twelve replaces any earlier pick, so with bands listed in
            // ascending order the largest one that fits wins. Example: bands 96, 128 and 160 in a
            // 400 x 600 area, with 8 of chrome each way, give pitches 104, 136 and 168. Those show
            // 3x5=15, 2x4=8 and 2x3=6 tiles, so 96 is chosen.
            if (whole >= WantedTiles)
            {
                chosen = band;
                chosenWhole = whole;
            }
            else if (chosenWhole < WantedTiles && whole > chosenWhole)
            {
                // This fallback applies only while no band has reached twelve. A band must show
                // strictly more tiles to win, so ties keep the earlier band.
                chosen = band;
                chosenWhole = whole;
            }
        }
        return chosen;
    }

    /// <summary>
    /// Counts the whole tiles a *band* shows in *availableHeight* x
    /// *availableWidth*.
    /// </summary>
    public static int TilesShownWhole(int band, double availableHeight, double availableWidth,
        double rowChrome, double columnChrome)
    {
        // Negative chrome is clamped to zero, so the pitch is never smaller than the band itself.
        double tileHeight = band + Math.Max(0d, rowChrome);
        double tileWidth = band + Math.Max(0d, columnChrome);
        // A band of zero or less with no chrome has no pitch, and counts as showing nothing
        // instead of being divided by.
        if (tileHeight <= 0 || tileWidth <= 0) return 0;

        int rows = (int)Math.Floor(availableHeight / tileHeight);
        int columns = (int)Math.Floor(availableWidth / tileWidth);
        // The floors drop partial rows and columns; if either count is zero, the band shows no
        // whole tile.
        return rows > 0 && columns > 0 ? rows * columns : 0;
    }

    /// <summary>
    /// The widest band whose row fits the *availableHeight* — the fit graded to
    /// the panel's width is never taken here.
    /// </summary>
    public static int? LargestBandFittingOneRow(IReadOnlyList<int> bands, double availableHeight, double rowChrome)
    {
        ArgumentNullException.ThrowIfNull(bands);
        if (bands.Count == 0) throw new ArgumentException("At least one band is required.", nameof(bands));
        // Before there is a real height there is nothing to fit. Yielding no step
        // holds the ceiling where it stands.
        if (availableHeight <= 0) return null;

        double rowHeaight = Math.Max(0d, rowChrome);
        // The scan runs from the end, so the last-listed band that fits is returned, and the width
        // never enters the pitch.
        for (int index = bands.Count - 1; index >= 0; index--)
            if (OneWholeRowFits(availableHeight, bands[index] + rowHeaight))
                return bands[index];

        // Null is also returned when no band's row fits, which leaves the ceiling where it stands,
        // as with no height at all.
        return null;
    }

    /// <summary>
    /// Whether a single row of the given pitch fits a height.
    /// </summary>
    internal static bool OneWholeRowFits(double availableHeight, double rowPitch)
    {
        if (availableHeight <= 0 || rowPitch <= 0) return false;

        // The pixels past whole rows.
        double leftover = NewLikenessView.SnapToWholeRows(availableHeight, rowPitch);
        // A row fits when the height holds at least one full pitch; any leftover past the whole
        // rows does not stop it fitting.
        return availableHeight >= rowPitch;
    }

    // ---- fill-to-edge variants -------------------------------------------
    //
    // Every tile is as wide as its share of the panel, so the row pitch
    // follows the panel's width.

    /// <summary>
    /// As <see cref="Choose"/>, with every tile filled to its share of the
    /// panel's width.
    /// </summary>
    public static int ChooseFilling(IReadOnlyList<int> bands, double availableHeight, double availableWidth,
        double rowChrome)
    {
        ArgumentNullException.ThrowIfNull(bands);
        if (bands.Count == 0) throw new ArgumentException("At least one band is required.", nameof(bands));

        // Not laid out yet, or being resized to nothing — no band is worse.
        if (availableHeight <= 0 || availableWidth <= 0) return bands[0];

        int chosen = bands[0];
        int chosenWhole = -1;
        foreach (int band in bands)
        {
            // FillTile and FillColumns give this band's tile size and column count at this width,
            // so the row pitch here follows the panel's width and not the band alone.
            double rowHeight = NewLikenessViewModel.FillTile(band, availableWidth) + Math.Max(0d, rowChrome);
            int rows = (int)Math.Floor(availableHeight / rowHeight);
            // No whole row means no whole tile, whatever the column count.
            int whole = rows <= 0 ? 0 : rows * NewLikenessViewModel.FillColumns(band, availableWidth);
            if (whole >= WantedTiles)
            {
                chosen = band;
                chosenWhole = whole;
            }
            else if (chosenWhole < WantedTiles && whole > chosenWhole)
            {
                chosen = band;
                chosenWhole = whole;
            }
        }
        return chosen;
    }

    /// <summary>
    /// As <see cref="LargestBandFittingOneRow"/>, with each tile filled to the
    /// panel's width.
    /// </summary>
    public static int? LargestBandFittingOneRowFilling(IReadOnlyList<int> bands, double availableHeight,
        double availableWidth, double rowChrome)
    {
        ArgumentNullException.ThrowIfNull(bands);
        if (bands.Count == 0) throw new ArgumentException("At least one band is required.", nameof(bands));

        // There is no height guard here: OneWholeRowFits returns false for a height of zero or
        // less, so the scan then ends with null.
        double rowHeight = Math.Max(0d, rowChrome);
        for (int index = bands.Count - 1; index >= 0; index--)
            if (OneWholeRowFits(availableHeight,
                    NewLikenessViewModel.FillTile(bands[index], availableWidth) + rowHeight))
                return bands[index];

        return null;
    }
}
