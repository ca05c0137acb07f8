/*
 * Decides whether a folder may become the data root, works out the layout it would get, and
 * commits it. A picked folder first goes through WhereAPickedFolderKeepsWork, which may redirect
 * it into a fixed work subfolder. Evaluate then runs the path refusals in RefusalForPath and
 * carries the models and runtime folders forward from the store's current layout. TryPersist
 * creates and protects the folders and saves through the store. Only after that does it run the
 * listeners registered with WhenCommitted for that same store instance. Every refusal comes back
 * as user-facing text, and null means success.
 */
using System.Globalization;
using System.Runtime;
using System.Runtime.CompilerServices;
using DradeDor.Wizard;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.Runtime;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>How a data-root choice settled, and the one gesture that runs it.</summary>
internal static class DataRootChoice
{
    /// <summary>The pick worked, but the folder it keeps its work in is not this user's.</summary>
    public const string PlantedFolderRefusal =
        "Another account on this computer made a folder Calletec would keep its work in there. " +
        "Choose a different folder.";

    /// <summary>A pick Calletec could not make private to this user.</summary>
    public const string NotPrivateRefusal =
        "Calletec could not keep that folder private to you. Choose a new folder inside your home folder.";

  /// <summary>
  /// CouldNotPrepare returns this for any IOException that StorageFault.IsStorageFull does not treat
  /// as a full disk.
  /// </summary>
  internal const string NotPreparedRefusal =
      "Calletec could not prepare that folder. Check that its drive is connected, then choose it again.";

  internal const string DriveFullRefusal =
      "That drive is full, so Calletec could not prepare the folder. " +
      "Free some space on it, or choose a folder on another drive.";

  /// <remarks>
  ///   Runs after the data root was evaluated and before its folders are made.
  /// </remarks>
  [ThreadStatic]
  internal static Action<string>? BeforeCreateForTest;

  /// <summary>
  /// RefusalForPath returns this only when refuseNetwork is true.
  /// </summary>
  public const string NetworkVolumeRefusal =
      "That folder is on a network drive. Choose a folder on a drive inside this computer.";

  /// <summary>
  /// Maps the IOException from any step of TryPersist to one of the two preparation refusals.
  /// </summary>
  internal static string CouldNotPrepare(IOException failure) =>
    StorageFault.IsStorageFull(failure) ? DriveFullRefusal : NotPreparedRefusal;

  /// <summary>
  /// Listeners are keyed by store instance. They run only after a TryPersist on that same instance
  /// succeeds. Adding the same action twice makes it run twice.
  /// </summary>
  public static void WhenCommitted(IDataRootStore store, Action committed)
  {
    ArgumentNullException.ThrowIfNull(store);
    ArgumentNullException.ThrowIfNull(committed);
    // GetOrCreateValue makes the per-store list on first registration, so later calls append to
    // it.
    Listeners.GetOrCreateValue(store).Add(committed);
  }

  /// <summary>
  /// Same wording as NetworkVolumeRefusal plus a free-space figure, formatted with the invariant
  /// culture so the text does not depend on the user's culture.
  /// </summary>
  public static string NetworkVolumeRefusalWithRoom(long minimumFreeBytes) =>
      string.Create(CultureInfo.InvariantCulture,
        $"That folder is on a network drive. Choose a folder on a drive inside this computer with {ByteSize.About(minimumFreeBytes)} free.");

  /// <summary>
  /// Checks run in a fixed order and the first match wins: temporary extract location, inside the
  /// app directory, network volume, then hardlink support. Null means every check passed. The
  /// folder's existence is not checked.
  /// </summary>
  public static string? RefusalForPath(
    string path, IHardlinkProbe hardlinks, IAppInstallLocation appLocation, bool refuseNetwork = true)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(path);
    ArgumentNullException.ThrowIfNull(hardlinks);
    ArgumentNullException.ThrowIfNull(appLocation);
    if (AppDataPaths.IsEphemeralAppImageExtract(path))
      return DataRootLayout.EphemeralAppImageRefusal;
    if (DataRootLayout.IsInsideAppDirectory(path, appLocation.AppDirectory))
      return DataRootLayout.InsideAppDirectoryRefusal;
    // Turning refuseNetwork off skips only this check, so hardlink support is still required.
    if (refuseNetwork && hardlinks.IsNetworkVolume(path)) return NetworkVolumeRefusal;
    if (!hardlinks.SupportsHardlinks(path)) return DataRootLayout.UnsupportedVolumeRefusal;
    return null;
  }

  /// <summary>
  /// Returns exactly one of a layout or a refusal. The layout's overrides come from KeptModels and
  /// KeptRuntime.
  /// </summary>
  public static (DataRootLayout? Layout, string? Refusal) Evaluate(
    string path, IDataRootStore store, IHardlinkProbe hardlinks, IAppInstallLocation appLocation)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(path);
    ArgumentNullException.ThrowIfNull(store);
    ArgumentNullException.ThrowIfNull(hardlinks);
    ArgumentNullException.ThrowIfNull(appLocation);
    if (RefusalForPath(path, hardlinks, appLocation) is { } refusal)
      return (null, refusal);
    return (DataRootLayout.For(path, KeptModels(store, path), KeptRuntime(store, path)), null);
  }

  /// <summary>
  /// Null means keep the default. That happens when there are no drives, when the default root
  /// already holds staged models, when its drive is not listed, or when its drive is fine.
  /// Otherwise it returns the work folder on the best qualifying drive, or null if no drive
  /// qualifies.
  /// </summary>
  public static string? RoomiestWorkRoot(
    string defaultRoot, IReadOnlyList<DriveSpaceInfo> drives, DriveSpaceLines space,
    IHardlinkProbe hardlinks, IAppInstallLocation appLocation)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(defaultRoot);
    ArgumentNullException.ThrowIfNull(drives);
    ArgumentNullException.ThrowIfNull(hardlinks);
    ArgumentNullException.ThrowIfNull(appLocation);
    if (drives.Count == 0 || AppDataPaths.HasStagedModels(defaultRoot)) return null;

    var holding = MachineReport.DriveHolding(drives, defaultRoot);
    if (holding is null) return null;
    // FreeGb is scaled to bytes and truncated to long before the comparison. For example, 12.5
    // gives 13,421,772,800 bytes, which falls short of a 16,000,000,000-byte minimum, so the
    // default is passed over.
    if (holding.CanKeepWork &&
        (long)(holding.FreeGb * DiskSpace.BytesPerGb) >= space.MinimumFreeBytes &&
        RefusalForPath(defaultRoot, hardlinks, appLocation) is null)
      return null;

    // Strict greater keeps the earlier drive on a tie, so drive order decides.
    DriveSpaceInfo? roomiest = null;
    foreach (var drive in drives)
    {
      // A candidate drive must be able to keep work, have at least the minimum free space, and
      // have a work folder that RefusalForPath accepts.
      if (!drive.CanKeepWork) continue;
      if ((long)(drive.FreeGb * DiskSpace.BytesPerGb) < space.MinimumFreeBytes) continue;
      if (RefusalForPath(WorkFolderOn(drive.Name), hardlinks, appLocation) is not null) continue;
      // With free space of 50, 80 and 80 in that order, the first 80 is chosen.
      if (roomiest is null || drive.FreeGb > roomiest.FreeGb) roomiest = drive;
    }
    return roomiest is null ? null : WorkFolderOn(roomiest.Name);
  }

  /// <summary>
  /// A models override the store says is not kept always follows, whatever the new path is. For the
  /// same root the explicit override, possibly null, is reused. For a different root the old models
  /// folder follows only when KeepPreviousSubtrees allows it.
  /// </summary>
  private static string? KeptModels(IDataRootStore store, string path)
  {
    var kept = store.Current;
    if (kept is null) return null;
    if (kept.ModelsOverride is not null && !store.ModelsKept)
      return kept.ModelsOverride;
    if (HostPaths.AreEqual(kept.Root, path)) return kept.ModelsOverride;
    if (!KeepPreviousSubtrees(kept, path)) return null;
    // Old root D:\A moving to empty E:\B gives D:\A\models as the new override. If the old folder
    // was already E:\B\models, the result is null, because For derives that path anyway.
    return UnlessDefaultUnder(kept.ModelsRoot, path, "models");
  }

  /// <summary>
  /// Same rules as KeptModels, except there is no store flag that forces the runtime override to
  /// follow.
  /// </summary>
  private static string? KeptRuntime(IDataRootStore store, string path)
  {
    var kept = store.Current;
    if (kept is null) return null;
    if (HostPaths.AreEqual(kept.Root, path)) return kept.RuntimeOverride;
    if (!KeepPreviousSubtrees(kept, path)) return null;
    return UnlessDefaultUnder(kept.RuntimeRoot, path, "runtime");
  }

  private static string? UnlessDefaultUnder(string kept, string path, string subtree) =>
    HostPaths.AreEqual(kept, Path.Combine(Path.GetFullPath(path), subtree)) ? null : kept;

  /// <summary>
  /// Old subtrees follow only to a different root that has neither staged models nor a non-empty
  /// runtime folder of its own. Otherwise the new root's own contents win.
  /// </summary>
  private static bool KeepPreviousSubtrees(DataRootLayout current, string path) =>
    !HostPaths.AreEqual(current.Root, path) &&
    !AppDataPaths.HasStagedModels(path) && !HasRuntimeAt(path);

  /// <summary>
  /// Returns the folder to use plus an optional refusal. A folder that does not exist yet, or the
  /// recorded root, is used as picked. A link is refused. An empty folder that IsCalletecsWhole
  /// accepts is used directly. Anything else is redirected into the work subfolder, which is
  /// refused if it already exists as another account's folder.
  /// </summary>
  public static (string Folder, string? Refusal) WhereAPickedFolderKeepsWork(
    string picked, string? recorded)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(picked);
    if (!Directory.Exists(picked) ||
        (recorded is { Length: > 0 } && HostPaths.AreEqual(recorded, picked)))
      return (picked, null);
    if (DataRootAccess.IsALink(picked))
      return (picked, PlantedFolderRefusal);
    if (IsEmpty(picked) && DataRootAccess.IsCalletecsWhole(picked))
      return (picked, null);
    var work = Path.Combine(picked, "Calletec Data");
    return (work,
      DataRootAccess.NotThisAccountsFolder(work) is null ? null : PlantedFolderRefusal);
  }

  /// <summary>
  /// An unreadable folder counts as not empty, which sends the pick to the subfolder.
  /// </summary>
  private static bool IsEmpty(string folder)
  {
    try
    {
      return !Directory.EnumerateFileSystemEntries(folder).Any();
    }
    catch (Exception far) when (far is IOException or UnauthorizedAccessException)
    {
      return false;
    }
  }

  /// <summary>
  /// Read failures count as no runtime, which lets the previous subtrees be kept.
  /// </summary>
  private static bool HasRuntimeAt(string path)
  {
    try
    {
      // An empty runtime folder does not count as a runtime being here.
      var runtime = Path.Combine(Path.GetFullPath(path), "runtime");
      return Directory.Exists(runtime) && Directory.EnumerateFileSystemEntries(runtime).Any();
    }
    catch (IOException)
    {
      return false;
    }
    catch (UnauthorizedAccessException)
    {
      return false;
    }
  }

  /// <summary>
  /// Uses the same subfolder name as the redirect in WhereAPickedFolderKeepsWork.
  /// </summary>
  public static string WorkFolderOn(string driveRoot)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(driveRoot);
    return Path.Combine(driveRoot, "Calletec Data");
  }

  /// <summary>
  /// The order matters. Ownership is settled and planted content is checked before anything is
  /// created. Folders are created, then checked again, then protected, then saved. Listeners run
  /// outside the try block, so an exception from a listener propagates instead of becoming a
  /// refusal.
  /// </summary>
  public static string? TryPersist(DataRootLayout layout, IDataRootStore store)
  {
    ArgumentNullException.ThrowIfNull(layout);
    ArgumentNullException.ThrowIfNull(store);
    // Read before anything is created.
    var existed = Directory.Exists(layout.Root);
    // When staying put, the store's MadeByCalletec answer is preferred. If that is null, or the
    // root is different, ownership falls back to the existence test below.
    var stayingPut = store.Current is { } current && HostPaths.AreEqual(current.Root, layout.Root);
    // A folder not yet there will be Calletec's; one already there is Calletec's only when it proves so.
    var ours = (stayingPut ? store.MadeByCalletec : null) ??
      (!existed || DataRootAccess.IsCalletecsWhole(layout.Root));
    // A folder that is not ours is refused before anything is created in it.
    if (!ours && DataRootAccess.PlantedIn(layout) is not null)
      return PlantedFolderRefusal;
    // Links already in an existing folder of ours are recorded before creation, so NotTakeableIn
    // can tell them apart from anything that appears afterwards.
    IReadOnlySet<string> priorLinks = ours && existed
      ? DataRootAccess.OwnLinksIn(layout)
      : new HashSet<string>();
    // Because the field is ThreadStatic, only a hook set on the calling thread runs.
    BeforeCreateForTest?.Invoke(layout.Root);
    try
    {
      // The root and its direct subtrees that are missing and are not links are recorded before
      // creation. This tells NotTakeableIn which folders this call made.
      IReadOnlySet<string> made = DataRootAccess.SubtreesDirectlyUnder(layout)
        .Prepend(layout.Root)
        .Where(folder => !Directory.Exists(folder) && !DataRootAccess.IsALink(folder))
        .ToHashSet(HostPaths.Comparer);
      // A new root of ours is created private first. If that fails, the pick is refused as
      // planted.
      if (ours && !existed && !DataRootAccess.CreatePrivate(layout.Root))
        return PlantedFolderRefusal;
      // Creates whatever is still missing. Any IOException here falls to CouldNotPrepare.
      layout.EnsureCreated();
      if (ours
        ? DataRootAccess.NotTakeableIn(layout, priorLinks, stayingPut, made) is not null
        : DataRootAccess.PlantedIn(layout) is not null)
        return PlantedFolderRefusal;
      var accessRefused = DataRootAccess.Protect(layout, ours);
      // A protection failure refuses the pick only for a new root of ours on a non-Windows host.
      // In every other case the layout is saved and the failure is noted on the store.
      if (accessRefused is not null && ours && !stayingPut && !OperatingSystem.IsWindows())
        return NotPrivateRefusal;
      // The layout is saved first so the access note belongs to the committed root.
      store.SaveCommitted(layout, ours);
      if (accessRefused is not null)
        store.NoteAccessRefused(layout.Root, accessRefused);
    }
    catch (IOException file)
    {
      return CouldNotPrepare(file);
    }
    catch (UnauthorizedAccessException)
    {
      return "Calletec is not allowed to write to " + layout.Root +
             ". Allow it to write there, then choose it again.";
    }
    // Iterates a snapshot from All, so a listener added while these run is not called this time.
    if (Listeners.TryGetValue(store, out var listeners))
      foreach (var committed in listeners.All)
        committed();
    return null;
  }

  /// <summary>
  /// The weak table does not keep a store alive, and its listeners go away with it.
  /// </summary>
  private static readonly ConditionalWeakTable<IDataRootStore, CommitListeners> Listeners = new();

  private sealed class CommitListeners
  {
    public Action[] All
    {
      get
      {
        lock (_gate)
          return _all;
      }
    }

    /// <summary>
    /// Add replaces the array instead of changing it, so an array already returned by All never
    /// changes under a running loop.
    /// </summary>
    public void Add(Action committed)
    {
      lock (_gate)
        _all = [.._all, committed];
    }

    private readonly object _gate = new();
    private Action[] _all = [];
  }
}
