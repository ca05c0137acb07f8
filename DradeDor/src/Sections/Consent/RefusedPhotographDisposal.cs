using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.Settings;
using DradeDor.Wizard;
using DradeDor.Wizard.FolderBrowsing;
using Calletec.Core.Project;
using Calletec.Core.Safeguards;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Transfer;

namespace DradeDor.Sections.Consent;

/// <summary>
/// Removes a refused photograph from the draft, from the on-disk document, from the copies of
/// it the project keeps on disk and from the staged dataset.
/// </summary>
public sealed class RefusedPhotographDisposal : IRefusedPhotographDisposal
{
    private IDataRootStore? _roots;
    private const string DatasetFolder = "dataset";
    private const string StagedListName = "dataset.staged.list";

    private readonly IWizardProjectDraft _draft;
    private readonly DradeDor.Navigation.IUiDispatcher? _ui;

    public RefusedPhotographDisposal(
        IWizardProjectDraft draft,
        IDataRootStore? roots = null,
        DradeDor.Navigation.IUiDispatcher? ui = null)
    {
        this._roots = roots;
        _draft = draft ?? throw new ArgumentNullException(nameof(draft));
        _ui = ui;
    }

    public Task<string> RemoveRefusedAsync(
        string documentPath,
        IReadOnlyList<AgeScreenOutcome> refused,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentPath);
        ArgumentNullException.ThrowIfNull(refused);
        if (refused.Count == 0)
        {
            throw new ArgumentException("Name the photograph the screen refused.", nameof(refused));
        }

        cancellationToken.ThrowIfCancellationRequested();

        // The work runs on a pool thread; draft reads and writes are sent back to the UI thread.
        return Task.Run(
            () => RemoveAsync(documentPath, refused),
            cancellationToken);
    }

    /// <remarks>
    /// Every draft read and every draft write in this runs on the UI thread, through
    /// <see cref="OnUiAsync{T}"/>; file work stays off it.
    /// </remarks>
    private async Task<string> RemoveAsync(
        string documentPath,
        IReadOnlyList<AgeScreenOutcome> refused)
    {
        var project = LikenessProject.FromJson(System.IO.File.ReadAllText(documentPath));

        string? projects = ProjectsRoot(documentPath);
        bool foldCase = BackendPhotographReader.PlatformFoldsCase;

        // The copies to delete, the originals they were made from (which are never deleted)
        // and the file names reported back.
        var owners = new HashSet<string>(HostPaths.Comparer);
        var copies = new HashSet<string>(HostPaths.Comparer);
        var names = new List<string>();
        DraftImage[] seen = await OnUiAsync(() => _draft.Images.ToArray()).ConfigureAwait(false);
        DraftImage[] doomed = seen
            .Where(candidate => refused.Any(outcome => Belongs(candidate, outcome.Path, projects, foldCase)))
            .ToArray();
        foreach (AgeScreenOutcome outcome in refused)
        {
            if (outcome.Reason != AgeScreenReason.UnderTheRefusalLine)
            {
                continue;
            }

            DraftImage? image = seen.FirstOrDefault(
                candidate => Belongs(candidate, outcome.Path, projects, foldCase));
            if (image is not null)
            {
                Collect(image, projects, foldCase, copies, owners);
            }
            else if (projects is not null && PhotographCopies.IsSharedCopy(projects, outcome.Path))
            {
                // The draft no longer knows the photograph: the copy the screen read still has
                // to go, and the original it was made from remains the user's file.
                copies.Add(outcome.Path);
                NoteOwner(outcome.Path, owners);
            }

            // Only a bare file name is reported, each once.
            string file = image is null ? Path.GetFileName(outcome.Path) : FileName(image, owners);
            if (!string.IsNullOrWhiteSpace(file) && file.IndexOfAny(['/', '\\']) < 0
                && !names.Contains(file, StringComparer.Ordinal))
            {
                names.Add(file);
            }
        }

        copies.ExceptWith(owners);

        var hashes = new HashSet<string>(
            refused.Select(outcome => outcome.ContentSha256),
            StringComparer.Ordinal);
        foreach (string copy in copies)
        {
            string? hash = HashOf(copy);
            if (hash is not null)
            {
                hashes.Add(hash);
            }
        }

        var doomedPaths = new HashSet<string>(doomed.Select(image => image.Analysis.Path), HostPaths.Comparer);
        Rewrite(
            documentPath,
            project with
            {
                Images = [.. project.Images
                    .Where(image => !doomedPaths.Contains(ProjectImagePaths.Resolve(project, image.Path)))],
            },
            refused);

        string? likeness = projects is not null && copies.Count > 0
            ? Path.GetDirectoryName(documentPath) is { Length: > 0 } dir ? dir : null
            : null;

        IReadOnlyList<string> stillNamed = await OnUiAsync(() =>
        {
            // An image added since the first read is matched against the refusals again.
            var remove = new HashSet<DraftImage>(doomed, ReferenceEqualityComparer.Instance);
            var isShown = new HashSet<DraftImage>(seen, ReferenceEqualityComparer.Instance);
            foreach (DraftImage image in _draft.Images.ToArray())
            {
                if (remove.Contains(image)
                    || (!isShown.Contains(image)
                        && refused.Any(outcome => Belongs(image, outcome.Path, projects, foldCase))))
                {
                    _draft.RemoveImage(image);
                }
            }

            return likeness is not null
                ? PhotographCopies.NamedBy(_draft)
                : Array.Empty<string>();
        }).ConfigureAwait(false);

        if (projects is not null && likeness is not null)
        {
            string[] candidates = copies.ToArray();

            // The autosave gets a bounded wait before the copies no other project uses are chosen.
            PhotographCopyRelease outcome = await PhotographCopies.ReleaseAsync(
                projects,
                () =>
                {
                    DraftAutosaver.WhenWritten(_draft).Wait(PhotographCopies.SnapshotBudget);
                    return PhotographCopies.UsedByNoOther(projects, candidates, likeness, stillNamed, foldCase);
                }).ConfigureAwait(false);
            foreach (string deleted in outcome.Deleted)
            {
                PhotographCopies.ForgetDiscarded(deleted);
            }
        }

        DeleteStaged(project, documentPath, hashes, owners);

        return RentedRefusalCopy.RemovedFromThisLikeness(names);
    }

    /// <summary>
    /// Runs <paramref name="work"/> on a UI-thread turn and returns its result, directly when the
    /// caller is already there or no dispatcher was given.
    /// </summary>
    private Task<T> OnUiAsync<T>(Func<T> work)
    {
        if (_ui is null || _ui.CheckAccess())
        {
            return Task.FromResult(work());
        }

        var answered = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ui.Post(() =>
        {
            try
            {
                answered.SetResult(work());
            }
            catch (Exception exception)
            {
                answered.SetException(exception);
            }
        });
        return answered.Task;
    }

    /// <summary>
    /// The Projects directory: the data root's when one is recorded, otherwise the directory
    /// above the document's own.
    /// </summary>
    private string? ProjectsRoot(string documentPath)
    {
        if (_roots?.Current?.ProjectsRoot is { Length: > 0 } root)
        {
            return root;
        }

        return Path.GetDirectoryName(Path.GetDirectoryName(documentPath));
    }

    /// <summary>
    /// Every copy of a draft image: the image itself and its displayed form when they are copies,
    /// the backend and crop copies that exist, and the prepared copies made from it. The original
    /// it was made from is noted as an owner.
    /// </summary>
    private static void Collect(
        DraftImage image,
        string? projects,
        bool foldCase,
        HashSet<string> copies,
        HashSet<string> owners)
    {
        NoteOwner(image.Analysis.Path, owners);
        AddCopy(projects, image.Analysis.Path, copies);
        AddCopy(projects, image.PreparedPath, copies);

        if (projects is null)
        {
            return;
        }

        AddIfExists(projects, BackendPhotographReader.CopyPathFor(projects, image.Analysis.Path, foldCase), copies);
        AddIfExists(projects, JobCropCopyService.CropPathFor(projects, image.Analysis.Path, foldCase), copies);
        AddPrepared(projects, image.Analysis.Path, copies);
        if (image.PreparedPath is { } displayed)
        {
            AddPrepared(projects, displayed, copies);
        }
    }

    /// <summary>
    /// Whether a draft image is the photograph the screen refused, under its own path, its
    /// displayed path, its backend or crop copy, or a prepared copy made from it.
    /// </summary>
    private static bool Belongs(DraftImage image, string screened, string? projects, bool foldCase)
    {
        if (HostPaths.AreEqual(image.Analysis.Path, screened))
        {
            return true;
        }

        if (image.PreparedPath is { } displayed && HostPaths.AreEqual(displayed, screened))
        {
            return true;
        }

        if (projects is null)
        {
            return false;
        }

        return HostPaths.AreEqual(
                   BackendPhotographReader.CopyPathFor(projects, image.Analysis.Path, foldCase),
                   screened)
               || HostPaths.AreEqual(
                   JobCropCopyService.CropPathFor(projects, image.Analysis.Path, foldCase),
                   screened)
               // Prepared copies name the photograph they were made from in their sidecar.
               || PreparedNames(projects, image.Analysis.Path, screened);
    }

    private static void AddCopy(string? projects, string path, HashSet<string> copies)
    {
        if (projects is not null && PhotographCopies.IsSharedCopy(projects, path))
        {
            copies.Add(path);
        }
    }

    private static void AddIfExists(string projects, string path, HashSet<string> copies)
    {
        if (File.Exists(path) && PhotographCopies.IsSharedCopy(projects, path))
        {
            copies.Add(path);
        }
    }

    /// <summary>
    /// Every file in <c>repaired/</c> whose sources record names the photograph as its source.
    /// </summary>
    private static void AddPrepared(string projects, string photograph, HashSet<string> copies)
    {
        string repaired = Path.Combine(projects, "repaired");
        if (!Directory.Exists(repaired))
        {
            return;
        }

        foreach (string folder in Directory.EnumerateDirectories(repaired))
        {
            if (DatasetFixService.ReadSources(folder) is not { } entries)
            {
                continue;
            }

            foreach ((string name, string source) in entries)
            {
                if (HostPaths.AreEqual(source, photograph))
                {
                    AddIfExists(projects, Path.Combine(folder, name), copies);
                }
            }
        }
    }

    /// <summary>
    /// Whether the screened file lies in <c>repaired/</c> and its folder's sources record names
    /// the photograph as its source.
    /// </summary>
    private static bool PreparedNames(string projects, string photograph, string screened)
    {
        string repaired = Path.Combine(projects, "repaired");
        if (!OwnedPath.IsInside(screened, repaired) || !Directory.Exists(repaired))
        {
            return false;
        }

        string? folder = Path.GetDirectoryName(screened);
        if (folder is null || DatasetFixService.ReadSources(folder) is not { } entries)
        {
            return false;
        }

        return entries.TryGetValue(Path.GetFileName(screened), out string? source)
               && HostPaths.AreEqual(source, photograph);
    }

    /// <summary>
    /// The source recorded in a copy's sidecar, or null when there is none to read.
    /// </summary>
    private static string? RecordedSource(string copy)
    {
        try
        {
            using JsonDocument body = JsonDocument.Parse(
                File.ReadAllBytes(Path.Combine(
                    Path.GetDirectoryName(copy)!,
                    ".sources",
                    Path.GetFileName(copy) + ".json")));
            return body.RootElement.TryGetProperty("source", out JsonElement named)
                ? named.GetString()
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
            or ArgumentException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The readable name of a draft image: the owner's file name when the image is itself an
    /// owner, otherwise the file name of its recorded source, or of the image when it has none.
    /// </summary>
    private static string FileName(DraftImage image, HashSet<string> owners)
    {
        string copy = OwnedPath.Full(image.Analysis.Path);
        foreach (string owner in owners)
        {
            if (HostPaths.AreEqual(owner, copy))
            {
                return Path.GetFileName(owner);
            }
        }

        string? source = RecordedSource(image.Analysis.Path);
        return Path.GetFileName(string.IsNullOrWhiteSpace(source) ? image.Analysis.Path : source);
    }

    private static void NoteOwner(string copy, HashSet<string> owners)
    {
        if (string.IsNullOrWhiteSpace(copy))
        {
            return;
        }

        try
        {
            using JsonDocument body = JsonDocument.Parse(
                File.ReadAllBytes(Path.Combine(
                    Path.GetDirectoryName(copy)!,
                    ".sources",
                    Path.GetFileName(copy) + ".json")));

            if (body.RootElement.TryGetProperty("source", out JsonElement named)
                && named.GetString() is { Length: > 0 } source
                && Path.IsPathFullyQualified(source))
            {
                owners.Add(OwnedPath.Full(source));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
            or ArgumentException or NotSupportedException or InvalidOperationException)
        {
            // Without a readable sidecar the copy names no owner.
        }
    }

    private static void DeleteStaged(
        LikenessProject project,
        string documentPath,
        HashSet<string> hashes,
        HashSet<string> owners)
    {
        var roots = new HashSet<string>(HostPaths.Comparer);
        if (!string.IsNullOrWhiteSpace(project.WorkDir))
        {
            roots.Add(Path.Combine(project.WorkDir, DatasetFolder));
        }

        if (Path.GetDirectoryName(documentPath) is { } dir)
        {
            roots.Add(Path.Combine(dir, "_calletec", DatasetFolder));
        }

        foreach (string dataset in roots)
        {
            if (!Directory.Exists(dataset))
            {
                continue;
            }

            foreach (string candidate in Directory.EnumerateFiles(dataset))
            {
                // The user's own originals are named as owners and are never hashed here. A
                // candidate whose bytes cannot be read is left in place.
                if (!OwnedPath.IsInside(candidate, dataset) || owners.Contains(OwnedPath.Full(candidate)))
                {
                    continue;
                }

                string? hash = HashOf(candidate);
                if (hash is null || !hashes.Contains(hash))
                {
                    continue;
                }

                DeleteFile(candidate);

                string stem = Path.GetFileNameWithoutExtension(candidate);
                DeleteFile(Path.Combine(dataset, stem + ".txt"));
                DeleteFile(Path.Combine(dataset, stem + ".caption"));
            }

            RewriteStagedList(dataset);
        }
    }

    /// <summary>
    /// Drops deleted names from the staged list, keeping its order and its comments, so the
    /// gallery stops rendering files that are no longer there.
    /// </summary>
    private static void RewriteStagedList(string dataset)
    {
        string listPath = Path.Combine(Path.GetDirectoryName(dataset) ?? dataset, StagedListName);
        string[] lines;
        try
        {
            lines = File.ReadAllLines(listPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return;
        }

        string[] kept = lines
            .Where(line => line.StartsWith('#') || File.Exists(Path.Combine(dataset, line.Trim())))
            .ToArray();

        if (kept.Length == lines.Length)
        {
            return;
        }

        AtomicTextFile.TryReplace(listPath, string.Join("\n", kept) + "\n");
    }

    private static void DeleteFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) != 0)
            {
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            }

            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // One unremovable file must not stop the rest: the ones already gone are already
            // safe, and the document no longer names this photograph.
        }
    }

    private static string? HashOf(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            return Convert.ToHexStringLower(SHA256.HashData(stream));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void Rewrite(string documentPath, LikenessProject project, IReadOnlyList<AgeScreenOutcome> refused)
    {
        var gone = new HashSet<string>(
            refused.Select(outcome => outcome.Path),
            HostPaths.Comparer);

        var confirmed = new HashSet<string>(
            AgeScreenGate.ParseConfirmed(project.AgeConfirmedPhotographs),
            StringComparer.Ordinal);
        confirmed.ExceptWith(refused.Select(outcome => outcome.ContentSha256));

        LikenessProject edited = project with
        {
            Images = [.. project.Images
                .Where(image => !gone.Contains(ProjectImagePaths.Resolve(project, image.Path)))],

            // A retry must not confirm a photograph the user was just asked about and declined:
            // the confirmation is by content, and nothing else removes it here.
            AgeConfirmedPhotographs = AgeScreenGate.FormatConfirmed(confirmed),
        };

        AtomicWriteOperation operation = edited.PlanSave(documentPath, TimeProvider.System.GetUtcNow());
        AtomicTextFile.Replace(operation.FinalPath, operation.Contents);
    }
}
