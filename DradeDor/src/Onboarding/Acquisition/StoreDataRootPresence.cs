/*
 * Whether the data root is in place: the store holds a committed root, its folders stand, and the
 * root is still one the work may be kept in (not inside the app's own folder, on a drive that takes
 * hardlinks).
 */
using DradeDor.FirstRun;
using Calletec.Infrastructure.Models;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>The data root's presence, read from its store.</summary>
public sealed class StoreDataRootPresence : IDataRootPresence
{
    private readonly IDataRootStore _store;
    private readonly IHardlinkProbe _hardlinks;
    private readonly IAppInstallLocation _appLocation;

    public StoreDataRootPresence(IDataRootStore store, IHardlinkProbe hardlinks, IAppInstallLocation appLocation)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _hardlinks = hardlinks ?? throw new ArgumentNullException(nameof(hardlinks));
        _appLocation = appLocation ?? throw new ArgumentNullException(nameof(appLocation));
    }

    public bool IsPresent =>
        _store.Current is { } layout
        && Directory.Exists(layout.Root)
        && Directory.Exists(layout.RuntimeRoot)
        && Directory.Exists(layout.ModelsRoot)
        && Directory.Exists(layout.ProjectsRoot)
        && DataRootChoice.RefusalForPath(layout.Root, _hardlinks, _appLocation) is null;
}
