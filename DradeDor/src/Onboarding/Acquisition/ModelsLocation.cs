/*
 * Moves where the large model downloads are kept, using the data-root preference held by the
 * store. Choose runs its checks in a fixed order: a data folder is settled, the target is outside
 * the program's own directory, the target holds only Calletec's files, and the drive can keep
 * hardlinks. Only then does Commit create the folder and save. ChooseAsync puts a folder picker in
 * front of Choose, and UseDataRoot returns to the data folder's default. A refusal saves nothing
 * and reports the models folder already in use, so the caller can keep showing it.
 */
using System;
using System.IO;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Models;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>
/// Accepted false means nothing was saved. ModelsRoot is then the unchanged folder, or empty when
/// there is no data folder. Refusal carries the sentence the person is shown.
/// </summary>
public sealed record ModelsLocationResult(bool Accepted, string ModelsRoot, string? Refusal = null);

/// <summary>
/// Where the large downloads land. A preference held once, rooted at the data folder,
/// so moving it moves every reader together.
///
/// Refuses a location inside the program's own files, a folder holding files Calletec
/// did not put there, and a drive that cannot keep hardlinks, with words the person can
/// act on, before anything writes.
/// </summary>
public sealed class ModelsLocation(IFolderPicker picker, IDataRootStore store,
    IHardlinkProbe hardlinks, IAppInstallLocation appLocation) : IModelsLocation
{
    /// <summary>
    /// Every dependency is required, so a null one fails when the object is built rather than on
    /// the first choice.
    /// </summary>
    private readonly IFolderPicker _picker = picker ?? throw new ArgumentNullException(nameof(picker));
    private readonly IDataRootStore _store = store ?? throw new ArgumentNullException(nameof(store));
    private readonly IHardlinkProbe _hardlinks = hardlinks ?? throw new ArgumentNullException(nameof(hardlinks));
    private readonly IAppInstallLocation _appLocation = appLocation ?? throw new ArgumentNullException(nameof(appLocation));

    /// <summary>
    /// The heading over the folder choice.
    /// </summary>
    public const string PickerTitle = "Choose where Calletec keeps the models";

    /// <summary>
    /// What is said when no data folder has been settled yet, so there is nothing to
    /// record the models folder against.
    /// </summary>
    public const string NoDataRootRefusal =
        "Calletec has not settled on a folder to keep your work in yet, so there is nowhere to record this.";

    /// <summary>
    /// What is said when the chosen folder already holds files something else put there.
    /// </summary>
    public const string NotCalletecsFolderRefusal =
        "That folder already holds files Calletec cannot tell it put there. "
        + "Choose an empty folder, or one Calletec keeps its models in.";

    /// <summary>Where the models are.</summary>
    public string? Current => _store.Current?.ModelsRoot;

    /// <summary>True once the folder has been taken with "choose a folder myself".</summary>
    public bool IsElsewhere => _store.Current?.ModelsOverride is not null;

    /// <summary>
    /// Takes the models into a folder the person chose: checks it, creates it, and only
    /// moves the preference once both succeed. Refused, unchanged, where it does not
    /// work.
    /// </summary>
    public ModelsLocationResult Choose(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);

        // The current layout is read once, so every check and the final commit work from the same
        // snapshot.
        var current = _store.Current;
        if (current is null)
        {
            // There is no layout to fall back on, so the reported models folder is empty.
            return new ModelsLocationResult(false, string.Empty, NoDataRootRefusal);
        }

        // This check runs before the ownership test, so a folder under the program files gets the
        // sentence about updates even if it holds only Calletec's models.
        if (DataRootLayout.IsInsideAppDirectory(folder, _appLocation.AppDirectory))
        {
            return new ModelsLocationResult(false, current.ModelsRoot,
                "That folder is inside Calletec's own program files, which are replaced on every update. "
                    + "Choose a separate folder.");
        }

        // The folder in use and the data folder's default models folder skip the ownership test.
        // Choosing either again is never refused because of what they already hold.
        var targetEqualsCurrent = HostPaths.AreEqual(folder, current.ModelsRoot);
        var targetEqualsDataRootModels = HostPaths.AreEqual(folder,
            DataRootLayout.For(current.Root).ModelsRoot);
        if (!targetEqualsCurrent && !targetEqualsDataRootModels && !ModelFiles.HoldsOnlyCalletecFiles(folder))
        {
            return new ModelsLocationResult(false, current.ModelsRoot, NotCalletecsFolderRefusal);
        }

        // A drive that cannot keep a hardlink is refused now rather than mid-download,
        // where the words would be about hardlinks instead of about the drive.
        if (!_hardlinks.SupportsHardlinks(folder))
        {
            return new ModelsLocationResult(false, current.ModelsRoot,
                "That drive cannot keep Calletec's work. Reformat it as NTFS, or choose a "
                    + "folder on an NTFS volume.");
        }

        // The data folder and the runtime override are kept, and only the models folder changes.
        // chosen: true makes Commit save through SaveWithChosenModels.
        return Commit(DataRootLayout.For(current.Root, folder, current.RuntimeOverride),
            current.ModelsRoot, chosen: true);
    }

    /// <inheritdoc />
    public async System.Threading.Tasks.Task<ModelsLocationResult?> ChooseAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Resumes on the caller's context, so Choose and the save that follows run there too.
        var picked = await _picker.PickFolderAsync(PickerTitle, cancellationToken).ConfigureAwait(true);

        // Cancelling the picker is not an answer, so it gives no result at all.
        return string.IsNullOrWhiteSpace(picked) ? null : Choose(picked);
    }

    /// <summary>
    /// Stops pointing at a taken-elsewhere folder and takes the models back into the
    /// data folder.
    ///
    /// Nothing on the old drive is removed.
    /// </summary>
    public ModelsLocationResult UseDataRoot()
    {
        var current = _store.Current;
        if (current is null)
        {
            return new ModelsLocationResult(false, string.Empty, NoDataRootRefusal);
        }

        // A null models folder lets the layout use its default under the data folder. No ownership
        // or hardlink check runs for it.
        return Commit(DataRootLayout.For(current.Root, modelsOverride: null, current.RuntimeOverride),
            current.ModelsRoot, chosen: false);
    }

    /// <summary>
    /// unchanged is the folder reported when creating the folder or saving fails.
    /// </summary>
    private ModelsLocationResult Commit(DataRootLayout layout, string unchanged, bool chosen)
    {
        // A failure in CreateDirectory comes before any save, so the stored preference stays as it
        // was.
        try
        {
            // The folder has to exist before the preference is saved, so a saved
            // preference never points at a folder that was never made.
            Directory.CreateDirectory(layout.ModelsRoot);
            if (chosen)
            {
                _store.SaveWithChosenModels(layout);
            }
            else
            {
                _store.Save(layout);
            }

            return new ModelsLocationResult(true, layout.ModelsRoot);
        }
        catch (IOException error)
        {
            return new ModelsLocationResult(false, unchanged, DataRootChoice.CouldNotPrepare(error));
        }
        catch (UnauthorizedAccessException)
        {
            // The refusal names the exact folder, so the person knows where to grant access.
            return new ModelsLocationResult(false, unchanged,
                FormattableString.Invariant($"Calletec is not allowed to write to {layout.ModelsRoot}. Allow it to write there, then choose it again."));
        }
    }
}
