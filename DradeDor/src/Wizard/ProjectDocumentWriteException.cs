/*
 * Writes a likeness's project document to disk after making sure every chosen photograph has a
 * copy the trainers can read. SaveAsync first checks that a projects root exists, then keeps
 * re-reading the draft's included photographs and asking the optional reader for a readable copy
 * of each one, until a pass finds nothing left to copy. Write then resolves the project folder by
 * the identity's id and composes the document against the collected copy map. It also brings any
 * older-named folder and files into place before the directory is created and the document is
 * atomically replaced. Only after that are the copies the draft names recorded.
 */
namespace DradeDor.Wizard;

/// <summary>
/// The on-disc project document could not be written, for any reason short of a
/// programming error. Every recoverable file fault is wrapped in this one type, so a
/// caller that catches it sees an incidental <see cref="System.IO.IOException"/> too.
/// </summary>
public class ProjectDocumentWriteException : System.Exception
{
    public ProjectDocumentWriteException(string message) : base(message) { }
    public ProjectDocumentWriteException(string message, System.Exception innerException) : base(message, innerException) { }
    /// <summary>
    /// Carries the same message that Write uses when it wraps a file fault.
    /// </summary>
    public ProjectDocumentWriteException() : base("The project document could not be written.") { }
}

/// <summary>
/// A chosen photograph could not be given a copy the trainers can read, so the project
/// document was not written at all. Thrown by the store before anything is composed, so
/// a project that the trainers cannot use is never the thing left behind.
/// </summary>
/// <remarks>
/// The photograph's own name rides along on the public <see cref="FileName"/>, so a
/// caller need not scrape the picture's path back out of the message text.
/// </remarks>
public sealed class UntrainablePhotographException : ProjectDocumentWriteException
{
    /// <summary>
    /// The base constructor call runs BuildMessage before this body, so a null or blank photograph
    /// throws ArgumentException before FileName is ever set; for "C:\pics\a.jpg" FileName becomes
    /// "a.jpg", and for a path ending in a separator it is empty.
    /// </summary>
    public UntrainablePhotographException(string photograph) : base(BuildMessage(photograph))
        => FileName = System.IO.Path.GetFileName(photograph);

    /// <summary>The chosen photograph's own name — empty for the rare path with no final element.</summary>
    public string FileName { get; }

    private static string BuildMessage(string photograph)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(photograph);
        return "No copy of " + System.IO.Path.GetFileName(photograph) + " that the trainer can read could be made, "
             + "upright and with its metadata removed, so the project document was not written.";
    }
}

/// <summary>
/// The real trainer photograph store: every chosen photograph that needs a readable copy
/// has one made first, and the document is then written with each edit pointing at the
/// copy the trainers will read — or at the photograph itself, when it needed no copy.
/// </summary>
/// <remarks>
/// A copy that cannot be made at all refuses the save outright — a project the trainers
/// cannot run from is not one this method will produce. The document is replaced through
/// an atomic write, and the copies it names are recorded only once it is on disc.
/// </remarks>
public sealed class FileProjectDocumentStore : IProjectDocumentStore
{
    /// <summary>
    /// The fixed, likeness-neutral folder photographs used to be written under. A project
    /// folder of that name is brought into the tree by <see cref="AdoptLegacyFolder"/>
    /// before the save writes into it.
    /// </summary>
    internal const string SharedLegacyFolder = "likeness";

    /// <summary>
    /// Supplies the projects root; without a current root every save stops in ProjectsRoot.
    /// </summary>
    private readonly DradeDor.Onboarding.Acquisition.IDataRootStore _roots;
    private readonly System.TimeProvider _time;
    private readonly DradeDor.Likeness.ILikenessIdentityStore _identities;
    /// <summary>
    /// When null, SaveAsync makes no copies, so any photograph flagged as needing a trainable copy
    /// makes the save throw.
    /// </summary>
    private readonly FolderBrowsing.IPhotographReader? _photographReader;
    /// <summary>
    /// When null, AdoptLegacyFolder never moves the shared folder, because its history check cannot
    /// pass.
    /// </summary>
    private readonly DradeDor.Likeness.IChosenVersion? _versions;

    /// <param name="photographReader">
    /// Reads an upright, metadata-free copy of a photograph. Optional: with no reader only
    /// photographs the trainers cannot read need a copy, and any such photograph refuses
    /// the save.
    /// </param>
    /// <param name="versions">Optional check that a shared legacy folder is not still owned by an older version.</param>
    public FileProjectDocumentStore(
        DradeDor.Onboarding.Acquisition.IDataRootStore roots,
        System.TimeProvider time,
        DradeDor.Likeness.ILikenessIdentityStore identities,
        FolderBrowsing.IPhotographReader? photographReader = null,
        DradeDor.Likeness.IChosenVersion? versions = null)
    {
        System.ArgumentNullException.ThrowIfNull(roots);
        System.ArgumentNullException.ThrowIfNull(time);
        System.ArgumentNullException.ThrowIfNull(identities);
        _roots = roots;
        _time = time;
        _identities = identities;
        _photographReader = photographReader;
        _versions = versions;
    }

    /// <summary>
    /// Passes a null copy map, so the synchronous path makes no copies and hands Compose no copies
    /// at all.
    /// </summary>
    public string Save(IWizardProjectDraft draft, string likenessName)
    {
        System.ArgumentNullException.ThrowIfNull(draft);
        return Write(draft, likenessName, null);
    }

    public async System.Threading.Tasks.Task<string> SaveAsync(
        IWizardProjectDraft draft, string likenessName, System.Threading.CancellationToken cancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(draft);
        // Called only for its throw: a missing root stops the save before any copy is made.
        ProjectsRoot();
        // Keyed by the photograph's own path and compared ordinally, so paths that differ only in
        // case count as two photographs.
        var copies = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        // A photograph added while the copies are being made is not in this pass's map, so
        // the draft is re-read as many times as it keeps changing; it settles once a pass
        // has nothing left to copy, and only that settled state is written.
        string[] needing;
        while ((needing = Needing(draft, copies)).Length > 0)
        {
            // Resuming on the captured context means the next Needing pass reads the draft on the
            // same context the save started on.
            await CopyEachAsync(needing, copies, cancellationToken).ConfigureAwait(true);
        }
        // Write checks the root again and composes from the draft as it stands now, passing the
        // copies gathered by the settled passes.
        return Write(draft, likenessName, copies);
    }

    /// <summary>
    /// The chosen photographs that do not yet have a readable copy: trainer-unreadable
    /// ones when there is no reader, and under a reader every photograph that needs a
    /// hand-out copy.
    /// </summary>
    private string[] Needing(IWizardProjectDraft draft, System.Collections.Generic.Dictionary<string, string> copies)
        => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(
            System.Linq.Enumerable.Where(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(draft.IncludedImages, image => _photographReader is null
                        ? image.NeedsTrainableCopy
                        : image.NeedsHandOutCopy),
                    image => image.Analysis.Path),
                photograph => !copies.ContainsKey(photograph)),
            System.StringComparer.Ordinal));

    /// <summary>Makes every copy in <paramref name="needing"/> and refuses all of them, before anything is written, if any one cannot be made.</summary>
    private async System.Threading.Tasks.Task CopyEachAsync(
        string[] needing, System.Collections.Generic.Dictionary<string, string> copies, System.Threading.CancellationToken cancellationToken)
    {
        // The first photograph that cannot be copied throws, and the rest are not tried; copies
        // already added stay in the map, but Write is never reached, so no document is written.
        foreach (var photograph in needing)
        {
            string? copy = _photographReader is null
                ? null
                : await _photographReader.ReadableCopyAsync(photograph, cancellationToken).ConfigureAwait(true);
            // A copy is accepted only if the trainer format check reads the returned file as
            // staged; a null copy, whether from no reader or from a reader that could not make
            // one, refuses the save.
            if (copy is null || !Calletec.Core.Training.TrainerPhotographFormats.ReadsAsStaged(copy, null))
            {
                throw new UntrainablePhotographException(photograph);
            }
            copies[photograph] = copy;
        }
    }

    /// <summary>
    /// The configured root, or <see cref="ProjectDocumentWriteException"/> before anything
    /// is written — the copies and the document are nothing without it, so this check is
    /// what keeps a failed save from staging copies first and writing none of them.
    /// </summary>
    private string ProjectsRoot()
    {
        // A null data root, a null ProjectsRoot and an empty string all fail the same way; a
        // whitespace-only root passes this check.
        var root = _roots.Current?.ProjectsRoot;
        if (root is not { Length: > 0 })
        {
            throw new ProjectDocumentWriteException(
                "No data root has been chosen, so there is nowhere to write the project document.");
        }
        return root;
    }

    private string Write(
        IWizardProjectDraft draft,
        string likenessName,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? trainableCopies)
    {
        // Called again here because Save reaches Write without going through SaveAsync's early
        // check.
        var projects = ProjectsRoot();

        // The identity supplies both the folder name and the id that ResolveProjectDir matches
        // against existing folders.
        var identity = _identities.Adopt(likenessName);
        var projectDir = ResolveProjectDir(projects, identity);
        var document = WizardProjectDocument.Compose(draft, identity.Name, projectDir, _time.GetUtcNow(), identity.Id, trainableCopies);
        // Must run before CreateDirectory, because AdoptLegacyFolder does nothing once projectDir
        // exists.
        AdoptLegacyFolder(projects, projectDir);
        // Runs before the document path is written, so an old-named document is first renamed and
        // then replaced rather than left beside a new one.
        AdoptLegacyNames(projectDir);
        var path = System.IO.Path.Combine(projectDir, "project.calletec.json");

        try
        {
            System.IO.Directory.CreateDirectory(projectDir);
            // The whole JSON text goes through AtomicTextFile.Replace in one call, so the document
            // is never written piece by piece.
            Calletec.Infrastructure.Journal.AtomicTextFile.Replace(path, document.ToJson());
            // After the document lands, or never: a failed document save must not cost the
            // copies the document did not point at by then.
            PhotographCopies.Record(projectDir, PhotographCopies.NamedBy(draft));
            return path;
        }
        catch (System.Exception exception) when (
            exception is System.IO.IOException
            || exception is System.UnauthorizedAccessException
            || exception is System.ArgumentException
            || exception is System.NotSupportedException
            || exception is System.Security.SecurityException
            || exception is System.Text.Json.JsonException)
        {
            // Only faults raised by the three steps in the try block are wrapped; the caught types
            // cover path, permission, I/O and serialisation failures.
            throw new ProjectDocumentWriteException("The project document could not be written.", exception);
        }
    }

    /// <summary>
    /// Where this likeness's project lives once its document exists. The folder is findable
    /// by the identity's own id, so renaming a likeness keeps its existing folder.
    /// </summary>
    private static string ResolveProjectDir(string projects, DradeDor.Likeness.LikenessIdentity identity)
    {
        // FolderFor builds the folder name from the identity's current name and id, so renaming
        // the identity changes this target.
        var target = System.IO.Path.Combine(projects, WizardProjectDocument.FolderFor(identity.Name, identity.Id));
        // If the derived folder already exists, or the root itself does not exist yet, there is
        // nothing to search and the derived name is used.
        if (System.IO.Directory.Exists(target) || !System.IO.Directory.Exists(projects))
        {
            return target;
        }

        // The same likeness keeps its folder when later renamed into a new name.
        var marker = "-" + identity.Id;
        foreach (var existing in System.IO.Directory.EnumerateDirectories(projects))
        {
            // With id "abc" the marker is "-abc", so an existing "Old Name-abc" folder is reused;
            // the match ignores case, and if several folders match, whichever the enumeration
            // yields first is used.
            if (System.IO.Path.GetFileName(existing).EndsWith(marker, System.StringComparison.OrdinalIgnoreCase))
            {
                return existing;
            }
        }
        return target;
    }

    /// <summary>
    /// Moves a pre-picker shared folder (see <see cref="SharedLegacyFolder"/>) to the
    /// project's derived folder before the save writes into it — but only when it is the
    /// sole folder under the root, the project folder does not exist yet, and the version
    /// history is whole and names nothing inside it. A folder still needed as a run record
    /// is left where it is.
    /// </summary>
    private void AdoptLegacyFolder(string projects, string projectDir)
    {
        var legacy = System.IO.Path.Combine(projects, SharedLegacyFolder);
        // Nothing to adopt when the shared folder is absent, and nothing may be overwritten when
        // the project folder already exists.
        if (!System.IO.Directory.Exists(legacy) || System.IO.Directory.Exists(projectDir))
        {
            return;
        }
        foreach (var folder in System.IO.Directory.EnumerateDirectories(projects))
        {
            // Any folder under the root other than the shared one stops the move, so the shared
            // folder is adopted only when it stands alone.
            if (!string.Equals(System.IO.Path.GetFileName(folder), SharedLegacyFolder, System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        var versions = _versions;
        // A missing versions store, an incomplete history, or any record naming a path inside the
        // shared folder keeps the folder where it is.
        if (versions?.HistoryIsWhole != true
            || System.Linq.Enumerable.Any(versions.History, record => Names(record, legacy)))
        {
            return;
        }
        try
        {
            // A move that fails is ignored, and the save goes on to create a fresh project folder
            // beside the untouched shared one.
            System.IO.Directory.Move(legacy, projectDir);
        }
        catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException)
        {
        }
    }

    private static bool Names(DradeDor.Likeness.ChosenVersionRecord record, string folder)
    {
        // Checks the checkpoint path first, then every candidate, then every artifact path; a null
        // list counts as empty.
        var values = System.Linq.Enumerable.Prepend(
            record.Candidates ?? System.Array.Empty<string>(),
            record.CheckpointPath);
        values = System.Linq.Enumerable.Concat(values, record.ArtifactPaths ?? System.Array.Empty<string>());
        foreach (var value in values)
        {
            // Blank entries cannot point anywhere, so they never block the move.
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }
            try
            {
                if (DradeDor.Sections.Settings.OwnedPath.IsSameOrInside(value, folder))
                {
                    return true;
                }
            }
            catch (System.Exception exception) when (exception is System.ArgumentException or System.NotSupportedException or System.IO.PathTooLongException)
            {
                // A path that cannot be compared counts as naming the folder, so doubt always
                // leaves the folder in place.
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Renames a project's state folder and document from their pre-rename names, when
    /// only the old names exist.
    /// </summary>
    private static void AdoptLegacyNames(string projectDir)
    {
        var legacyState = System.IO.Path.Combine(projectDir, "_lorastudio");
        var stateRoot = System.IO.Path.Combine(projectDir, "_calletec");
        // Each rename happens only when the new name is still free, so an existing state folder or
        // document is never overwritten.
        if (System.IO.Directory.Exists(legacyState) && !System.IO.Directory.Exists(stateRoot))
        {
            // A failed rename is ignored, and the save goes on with the new-named folder created
            // later as needed.
            try { System.IO.Directory.Move(legacyState, stateRoot); }
            catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException) { }
        }
        var legacyDocument = System.IO.Path.Combine(projectDir, "project.lorastudio.json");
        var document = System.IO.Path.Combine(projectDir, "project.calletec.json");
        if (System.IO.File.Exists(legacyDocument) && !System.IO.File.Exists(document))
        {
            try { System.IO.File.Move(legacyDocument, document); }
            catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException) { }
        }
    }
}
