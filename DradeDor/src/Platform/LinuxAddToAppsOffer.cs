/*
 * Shows a single decision notice that offers to write a Linux launcher entry for the running
 * AppImage, and supplies the bundled icon bytes for that entry. OfferOnce first checks three
 * gates. If they pass, it gives the notice two callbacks: taking the offer writes the entry with
 * icon bytes read at that moment, while declining or a failed write is recorded through
 * LinuxDesktopEntry.Remember. ReadIcon matches the icon parameter, so passing it means the asset
 * is opened only when the user accepts.
 */
using System;
using Avalonia.Platform;
using DradeDor.Controls;
using DradeDor.Onboarding;

namespace DradeDor.Platform;

/// <summary>
/// The once-off offer to put an AppImage into the launcher.
/// </summary>
/// <remarks>
/// <para>
/// The offer is made once, as a notice, and only where consent has let <see cref="ConsentArea.System"/> write outside
/// Calletec, since writing a launcher entry is that kind of write.
/// </para>
/// <para>
/// Declining, or failing to write the entry, is remembered so the offer is not made again.
/// </para>
/// </remarks>
internal static class LinuxAddToAppsOffer
{
    #region Fields

    /// <summary>Where the mark lives in the bundle, as a resource URI; the application menu draws this file.</summary>
    internal static readonly Uri IconResource = new("avares://dradedor/Assets/calletec-mark.svg");

    #endregion

    #region Methods

    /// <summary>The offer as a notice, not put where a notice is already shown, consent is withheld, or the entry is
    /// not due.</summary>
    /// <param name="notice">Where the offer is shown, one at a time.</param>
    /// <param name="places">Where the entry is looked for and written.</param>
    /// <param name="consent">The user's consent, which says whether <see cref="ConsentArea.System"/> covers this.</param>
    /// <param name="isLinux">Whether the application is running on Linux.</param>
    /// <param name="icon">The icon the entry draws, read when and only when the user takes the offer.</param>
    /// <returns>Whether an offer is waiting to be answered.</returns>
    public static bool OfferOnce(INoticeBox notice, LinuxDesktopPlaces places, IConsentRecord consent,
        bool isLinux, Func<byte[]> icon)
    {
        ArgumentNullException.ThrowIfNull(notice);
        ArgumentNullException.ThrowIfNull(places);
        ArgumentNullException.ThrowIfNull(consent);
        ArgumentNullException.ThrowIfNull(icon);
        // Returns early if another notice is showing, so this offer never displaces it. Because of
        // short-circuit evaluation, IsDue is only checked once consent covers system writes.
        if (notice.Current is not null || !consent.Covers(ConsentArea.System) || !LinuxDesktopEntry.IsDue(places, isLinux))
            return false;

        // The launcher path is worked out before the notice is shown so that WithPath can attach
        // it to the notice.
        var entry = LinuxDesktopEntry.LauncherFor(places.AppImage);
        notice.Show(Notice.Decision(
            "Add Calletec to your apps",
            "Add Calletec to your apps menu, with its icon, so you can start it from there. "
                + "It starts this file, and this is asked once.",
            "Add to my apps",
            () =>
            {
                // The bytes are read only now, when the offer is taken.
                if (!LinuxDesktopEntry.Add(places, icon()))
                {
                    // A failed write is remembered in the same way as a decline, so the offer is
                    // not made again.
                    LinuxDesktopEntry.Remember(places);
                    notice.Show(Notice.DeadEnd("Calletec was not added to your apps",
                        "The menu entry could not be written in " + places.ApplicationsFolder + "."));
                }
            },
            "Not now",
            () => LinuxDesktopEntry.Remember(places)).WithPath(entry));
        // True means the notice is on screen and waiting for an answer, not that the entry was
        // written.
        return true;
    }

    /// <summary>The mark, read from the bundle for the entry's icon.</summary>
    /// <returns>The mark's bytes.</returns>
    public static byte[] ReadIcon()
    {
        // Both streams are disposed when the method returns; copying into a MemoryStream returns
        // the whole asset as one array, whatever its length.
        using var source = AssetLoader.Open(IconResource);
        using var bytes = new System.IO.MemoryStream();
        source.CopyTo(bytes);
        return bytes.ToArray();
    }

    #endregion
}
