/*
 * Decides on later runs whether a committed layout still works. The root must pass RefusalForPath
 * with the network check off and still exist as a directory. The models and runtime folders are
 * checked the same way, but only when they are explicit overrides. Derived subfolders are not
 * checked.
 */
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Models;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>
///   Whether a live layout can still keep work: its root and any explicit overrides must
///   still pass the path checks and exist. Inaccessible state counts as unusable.
/// </summary>
internal static class DataRootKeepWork
{
  public static bool IsUsable(
    DataRootLayout layout, IHardlinkProbe hardlinks, IAppInstallLocation appLocation)
  {
    ArgumentNullException.ThrowIfNull(layout);
    ArgumentNullException.ThrowIfNull(hardlinks);
    ArgumentNullException.ThrowIfNull(appLocation);
    if (!PathIsUsable(layout.Root, hardlinks, appLocation))
      return false;
    if (layout.ModelsOverride is not null &&
        !PathIsUsable(layout.ModelsRoot, hardlinks, appLocation))
      return false;
    return layout.RuntimeOverride is null ||
      PathIsUsable(layout.RuntimeRoot, hardlinks, appLocation);
  }

  /// <summary>
  /// Network is not refused here, so a committed root on a network drive stays usable. Existence is
  /// still required.
  /// </summary>
  private static bool PathIsUsable(
    string path, IHardlinkProbe hardlinks, IAppInstallLocation appLocation) =>
    DataRootChoice.RefusalForPath(path, hardlinks, appLocation, false) is null &&
    PathExists(path);

  /// <summary>
  /// Read failures count as a missing folder.
  /// </summary>
  private static bool PathExists(string path)
  {
    try
    {
      return Directory.Exists(path);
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
}
