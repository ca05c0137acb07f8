/*
 * The folder-browsing seams whose implementations live beside them: a reader that hands out a
 * copy of a photograph the app can draw (BackendPhotographReader), and a thumbnail loader
 * (CachingThumbnailLoader over the bitmap loader).
 */
using Avalonia.Media;

namespace DradeDor.Wizard.FolderBrowsing;

/// <summary>Finds or makes a readable copy of a photograph the app cannot draw itself.</summary>
public interface IPhotographReader
{
    /// <summary>Where the readable copy of <paramref name="photograph"/> would be; null when none is needed or possible.</summary>
    public string? PredictedCopyPath(string photograph);

    public Task<string?> ReadableCopyAsync(string photograph, CancellationToken cancellationToken);
}

/// <summary>Loads a thumbnail of a photograph at a width.</summary>
public interface IThumbnailLoader
{
    public Task<IImage?> LoadAsync(string file, int width, CancellationToken cancellationToken);
}
