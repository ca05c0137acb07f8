/*
 * The tile context menu: the photograph it is open for (TileContextTarget, in the main file), its
 * title, facts and labels read from the tile, and the three things it does to that photograph -
 * take it out of the set (after the same question the card's bin asks), mark or unmark it for
 * removal, and make or unmake it a favourite. Each closes the menu.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DradeDor.Sections.NewLikeness;

public sealed partial class NewLikenessViewModel
{
    /// <summary>Whether the context menu is open for a tile.</summary>
    public bool IsTileContextOpen => TileContextTarget is not null;

    /// <summary>Whether the removal sweep question is open.</summary>
    public bool IsSweepOpen => SweepAsked is not null;

    public string? TileContextTitle => TileContextTarget?.FileName;

    /// <summary>What the photograph is and why it trains or does not.</summary>
    public string? TileContextFacts => TileContextTarget is { } tile
        ? string.Join(" · ", new[] { tile.KindWord, tile.VisibleReason }.Where(part => !string.IsNullOrWhiteSpace(part)))
        : null;

    public string? TileContextMarkLabel => TileContextTarget?.RemovalLabel;

    public string? TileContextFavouriteLabel => TileContextTarget?.FavouriteLabel;

    public bool TileContextOffersFavourite => TileContextTarget?.OffersFavourite == true;

    public bool CanTileContextFavourite => !IsImporting && TileContextTarget?.CanFavourite == true;

    /// <summary>Opens the context menu for <paramref name="tile"/>.</summary>
    public void OpenTileContext(NewLikenessTileViewModel? tile) => TileContextTarget = tile;

    [RelayCommand]
    private void CloseTileContext() => TileContextTarget = null;

    private bool CanActOnTileContext() => CanRemoveFromWalk && TileContextTarget is not null;

    [RelayCommand(CanExecute = nameof(CanActOnTileContext))]
    private void RemoveTileFromSet()
    {
        if (TileContextTarget is not { } tile)
        {
            return;
        }
        TileContextTarget = null;
        AskToTakeOutOfTheSet(tile.Image);
    }

    [RelayCommand(CanExecute = nameof(CanActOnTileContext))]
    private void ToggleTileContextMark()
    {
        if (TileContextTarget is not { } tile)
        {
            return;
        }
        TileContextTarget = null;
        ToggleRemovalMark(tile.Image);
    }

    [RelayCommand(CanExecute = nameof(CanTileContextFavourite))]
    private void ToggleTileContextFavourite()
    {
        if (TileContextTarget is not { } tile)
        {
            return;
        }
        TileContextTarget = null;
        Favourite(tile);
    }

    /// <summary>The open menu follows the tile it describes.</summary>
    private void OnTileContextTileChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(TileContextTitle));
        OnPropertyChanged(nameof(TileContextFacts));
        OnPropertyChanged(nameof(TileContextMarkLabel));
        OnPropertyChanged(nameof(TileContextFavouriteLabel));
        OnPropertyChanged(nameof(TileContextOffersFavourite));
        OnPropertyChanged(nameof(CanTileContextFavourite));
        ToggleTileContextFavouriteCommand.NotifyCanExecuteChanged();
    }
}
