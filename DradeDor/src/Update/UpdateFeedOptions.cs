/*
 * Where updates come from. No update host is built in: the feed folder is a setting
 * (CALLETEC_UPDATE_FEED_URL), and without it this copy does not update itself. The release index
 * and its signature live in that folder under their per-platform names.
 */
namespace DradeDor.Update;

/// <summary>The update feed's addresses.</summary>
public sealed class UpdateFeedOptions
{
    /// <summary>The setting that names the feed folder.</summary>
    public const string FeedUrlVariable = "CALLETEC_UPDATE_FEED_URL";

    /// <summary>The Velopack feed folder; null when none is set.</summary>
    public string? FeedUrl { get; init; }

    /// <summary>The signed release index for this platform.</summary>
    public string ReleaseIndexUrl => ReleaseIndexPaths.IndexUrl(FeedUrl ?? string.Empty, ReleaseIndexVerifier.CurrentPlatform!);

    /// <summary>The index's detached signature.</summary>
    public string ReleaseIndexSignatureUrl => ReleaseIndexPaths.SignatureUrl(FeedUrl ?? string.Empty, ReleaseIndexVerifier.CurrentPlatform!);

    /// <summary>True when a feed is set.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(FeedUrl);

    /// <summary>The options the environment sets.</summary>
    public static UpdateFeedOptions FromEnvironment() => new()
    {
        FeedUrl = Environment.GetEnvironmentVariable(FeedUrlVariable) is { Length: > 0 } url ? url : null,
    };
}

/// <summary>Fetches the release index and its signature.</summary>
internal interface IReleaseIndexFeed
{
    Task<ReleaseIndexFetch> FetchAsync(CancellationToken cancellationToken);
}
