/*
 * The kept-aside models of the current data root's models folder, read and acted on through
 * SupersededStore. Remove deletes the set-aside folder's files; restore moves each back over the
 * newer file of the same name. Each file is one line in the report's technical lines.
 */
using DradeDor.Onboarding.Acquisition;

namespace DradeDor.Sections.Settings;

/// <summary>The set-aside models under the current models folder.</summary>
public sealed class FileSystemSupersededModels : ISupersededModels
{
    private readonly IDataRootStore _roots;
    private readonly IDirectorySizeProbe _size;

    public FileSystemSupersededModels(IDataRootStore roots, IDirectorySizeProbe size)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(size);
        _roots = roots;
        _size = size;
    }

    /// <inheritdoc />
    public long? Bytes()
    {
        if (_roots.Current?.ModelsRoot is not { } models)
            return null;
        string folder = SupersededStore.FolderFor(models);
        return Directory.Exists(folder) ? _size.TotalBytes(folder) : 0;
    }

    /// <inheritdoc />
    public Task<MaintenanceReport> RemoveAsync(CancellationToken cancellationToken) =>
        Task.Run(() => Act(remove: true, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<MaintenanceReport> RestoreAsync(CancellationToken cancellationToken) =>
        Task.Run(() => Act(remove: false, cancellationToken), cancellationToken);

    private MaintenanceReport Act(bool remove, CancellationToken cancellationToken)
    {
        if (_roots.Current?.ModelsRoot is not { } models)
            return new MaintenanceReport(false, ["No data root is chosen yet, so there is nothing kept."]);

        List<string> technical = [];
        int failed = 0;
        foreach (var name in SupersededStore.Kept(models))
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool done;
            if (remove)
            {
                try
                {
                    File.Delete(Path.Combine(SupersededStore.FolderFor(models), name));
                    done = true;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    done = false;
                }
            }
            else
            {
                done = SupersededStore.PutBack(models, name);
            }
            technical.Add($"{name}: {(done ? (remove ? "removed" : "put back") : (remove ? "could not be removed" : "could not be put back"))}.");
            if (!done)
                failed++;
        }

        string line = failed == 0
            ? (remove ? "The previous models were removed." : "The previous models are back in place.")
            : (remove ? "Some of the previous models could not be removed." : "Some of the previous models could not be put back.");
        return new MaintenanceReport(failed == 0, [line]) { TechnicalLines = technical };
    }
}
