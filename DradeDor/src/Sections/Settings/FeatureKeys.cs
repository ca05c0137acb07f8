namespace DradeDor.Sections.Settings;

/// <summary>
/// The settings keys each feature's switch is stored under — shared by the floor and the
/// screen, so Settings asks a feature's files by its own name rather than by position.
/// </summary>
public static class FeatureKeys
{
    /// <summary>Pictures.</summary>
    public const string Pictures = "pictures";

    /// <summary>Text to speech.</summary>
    public const string Voice = "voice";

    /// <summary>Video generation.</summary>
    public const string Video = "video";

    /// <summary>Talking head.</summary>
    public const string Talking = "talking";

    /// <summary>Sound generation.</summary>
    public const string Sound = "sound";

    /// <summary>The features whose surfaces are built.</summary>
    public static IReadOnlyList<string> Built { get; } = [Pictures, Voice];

    /// <summary>Every feature that has a place in Settings.</summary>
    public static IReadOnlyList<string> All { get; } = [Pictures, Voice, Video, Talking, Sound];
}

/// <summary>
/// What one feature's files are — the model files it runs off, where they are, and what still
/// has to be fetched. Settings takes each feature's sizes, progress and
/// downloads through this one contract, named by the feature rather than by position.
/// </summary>
public interface IFeatureFiles
{
    /// <summary>
    /// Which feature this is — one of <see cref="FeatureKeys.All"/>. The screen asks the
    /// one downloads collection by this name rather than by which feature it happens to hold.
    /// </summary>
    string Feature { get; }

    /// <summary>The feature in the model catalog whose model files these are.</summary>
    string ModelFeature { get; }

    /// <summary>The files' whole size, so a download's progress has something to be a share of.</summary>
    long TotalBytes { get; }

    /// <summary>The folder the files live in, for the free-space probe's sake.</summary>
    string Folder { get; }

    /// <summary>How much is still to be transferred. Zero once they are all there.</summary>
    long StillToDownload();

    /// <summary>
    /// Downloads whatever is still missing and tells <paramref name="percent"/> how far along
    /// the whole set is.
    /// </summary>
    /// <param name="percent">From zero to a hundred.</param>
    /// <param name="cancellationToken">Stops it; whatever already landed is kept.</param>
    /// <returns>When every file is present.</returns>
    /// <exception cref="OperationCanceledException">The caller stopped it.</exception>
    Task DownloadAsync(IProgress<double> percent, CancellationToken cancellationToken);

    /// <summary>
    /// How far along the files are when another path is the one fetching them. Null when
    /// nothing else is downloading.
    /// </summary>
    double? DownloadingElsewhere => null;

    /// <summary>Fires when <c>DownloadingElsewhere</c> changes.</summary>
    event EventHandler? Changed { add { } remove { } }
}
