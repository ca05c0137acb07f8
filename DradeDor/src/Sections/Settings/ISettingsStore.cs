/*
 * The owner's app-wide preferences: crash-report consent, the download bandwidth share, the
 * navigation pane's width, the gallery tile size, the likenesses folded in the pane, which
 * features are switched on, and the e-mail notification choice.
 */
using DradeDor.Notifications;

namespace DradeDor.Sections.Settings;

/// <summary>The owner's saved preferences.</summary>
public partial interface ISettingsStore
{
    /// <summary>Whether the owner agreed to send anonymous crash reports.</summary>
    bool CrashReportsConsent { get; set; }

    /// <summary>The share of the connection model downloads may use, 1 to 100.</summary>
    int DownloadBandwidthPercent { get; set; }

    /// <summary>The navigation pane's width the owner dragged to.</summary>
    double NavPaneWidth { get; set; }

    /// <summary>The photograph gallery's tile size; null until the owner chose one.</summary>
    int? GalleryTileSize { get; set; }

    /// <summary>The ids of the likenesses folded in the navigation pane.</summary>
    IReadOnlyList<string> CollapsedLikenesses { get; set; }

    /// <summary>What the owner chose for e-mail notifications; Off before any choice.</summary>
    EmailNotificationSettings EmailNotifications { get; set; }

    /// <summary>Whether the feature named by <paramref name="feature"/> is switched on.</summary>
    bool IsFeatureOn(string feature);

    /// <summary>Switches the feature named by <paramref name="feature"/> on or off.</summary>
    void SetFeatureOn(string feature, bool on);

    /// <summary>
    /// A feature's state before the owner chose: pictures, the app's own work, is on; the others,
    /// each of which brings its own large models, wait until the owner turns them on.
    /// </summary>
    static bool FeatureOnByDefault(string feature)
        => string.Equals(feature, FeatureKeys.Pictures, StringComparison.Ordinal);
}
