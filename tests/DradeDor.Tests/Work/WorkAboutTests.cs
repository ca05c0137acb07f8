/*
 * Builds the About view model with no update coordinator. Checking for updates stays unavailable,
 * while the Get installer route depends only on whether a feed URL is set. Links records every URI
 * opened, and NoLicences supplies empty licence text.
 */
using DradeDor.Licensing;
using DradeDor.Sections.About;
using DradeDor.Update;

namespace DradeDor.Tests.Work;

/// <summary>The About tab's update route on a copy with no update coordinator (not installed by the installer).</summary>
public sealed class WorkAboutTests
{
    private sealed class Links : ILinkLauncher
    {
        public List<Uri> Opened { get; } = [];

        public void Open(Uri uri) => Opened.Add(uri);

        /// <summary>
        /// Both open paths record the URI and report success, so the list is the same whichever one
        /// the view model calls.
        /// </summary>
        public Task<bool> TryOpenAsync(Uri uri) => Task.FromResult(TryOpen(uri));

        public bool TryOpen(Uri uri)
        {
            Opened.Add(uri);
            return true;
        }
    }

    private sealed class NoLicences : ILicenceTextSource
    {
        public IReadOnlyList<string> FontNames => [];

        public string FontLicenceText => string.Empty;

        public IReadOnlyList<ThirdPartyNotice> Notices => [];

        public string? LicencesFolder => null;
    }

    [Theory]
    [InlineData("https://updates.example/feed/", true)]
    [InlineData(null, false)]
    public async Task A_copy_that_cannot_update_itself_offers_the_installer_page_only_when_a_feed_is_set(string? feedUrl, bool offersInstaller)
    {
        var feed = new UpdateFeedOptions { FeedUrl = feedUrl };
        var links = new Links();
        var about = new AboutViewModel(new NoLicences(), updates: null, links, feed);

        Assert.Equal(AboutUpdateState.CannotCheck, about.UpdateState);
        Assert.False(about.CanCheck);
        // Running the check command does not move the state off CannotCheck.
        await about.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.Equal(AboutUpdateState.CannotCheck, about.UpdateState);
        Assert.Equal(offersInstaller, about.CanGetInstaller);

        about.GetInstallerCommand.Execute(null);
        // With a feed set, the installer command opens the feed URL itself; with none, it opens
        // nothing.
        Assert.Equal(offersInstaller ? [new Uri(feedUrl!)] : [], links.Opened);
    }
}
