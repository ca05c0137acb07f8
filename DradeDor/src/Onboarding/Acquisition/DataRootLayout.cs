/*
 * Computes the runtime, models and projects folders for a data root, and holds the refusal texts
 * used by the path checks. For fills each folder from an override when one is given, and otherwise
 * from a fixed subfolder of the root. Blank overrides count as absent. Only real overrides are
 * stored in ModelsOverride and RuntimeOverride, which lets callers tell explicit folders from
 * derived ones.
 */
using Calletec.Infrastructure.Journal;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>The folders a chosen data root's pieces live under.</summary>
public sealed record DataRootLayout
{
  public const string InsideAppDirectoryRefusal =
    "That folder is inside Calletec's own program files, which are replaced on every update. " +
    "Choose a separate folder.";

  public const string EphemeralAppImageRefusal =
    "That folder is temporary and does not last after this launch. " +
    "Choose a folder that stays on this machine.";

  public const string UnsupportedVolumeRefusal =
    "That drive cannot keep Calletec's work. " +
    "Reformat it as NTFS, or choose a folder on an NTFS volume.";

  private DataRootLayout(
    string root, string runtimeRoot, string modelsRoot, string projectsRoot,
    string? modelsOverride, string? runtimeOverride)
  {
    Root = root;
    RuntimeRoot = runtimeRoot;
    ModelsRoot = modelsRoot;
    ProjectsRoot = projectsRoot;
    ModelsOverride = modelsOverride;
    RuntimeOverride = runtimeOverride;
  }

  public string Root { get; }

  public string RuntimeRoot { get; }

  public string ModelsRoot { get; }

  public string ProjectsRoot { get; }

  public string? ModelsOverride { get; }

  public string? RuntimeOverride { get; }

  public static DataRootLayout For(string root) => For(root, null, null);

  public static DataRootLayout For(string root, string? modelsOverride) =>
    For(root, modelsOverride, null);

  public static DataRootLayout For(string root, string? modelsOverride, string? runtimeOverride)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(root);
    // On a non-Windows host a drive-letter path is kept as written and only joined with the host
    // separator. For example, D:\Data gives D:\Data/models.
    if (!OperatingSystem.IsWindows() && IsWindowsDrivePath(root))
    {
      var overriddenModels = string.IsNullOrWhiteSpace(modelsOverride) ? null : modelsOverride;
      var overriddenRuntime = string.IsNullOrWhiteSpace(runtimeOverride) ? null : runtimeOverride;
      return new DataRootLayout(root,
        overriddenRuntime ?? Path.Combine(root, "runtime"),
        overriddenModels ?? Path.Combine(root, "models"),
        Path.Combine(root, "projects"), overriddenModels, overriddenRuntime);
    }
    // Everywhere else all paths are made absolute so later comparisons through HostPaths line up.
    var full = Path.GetFullPath(root);
    var models = string.IsNullOrWhiteSpace(modelsOverride) ? null : Path.GetFullPath(modelsOverride);
    var runtime = string.IsNullOrWhiteSpace(runtimeOverride) ? null : Path.GetFullPath(runtimeOverride);
    return new DataRootLayout(full,
      runtime ?? Path.Combine(full, "runtime"),
      models ?? Path.Combine(full, "models"),
      Path.Combine(full, "projects"), models, runtime);
  }

  /// <remarks>
  ///   The trailing separator on both paths ends the comparison at a directory boundary, so a
  ///   sibling folder whose name merely starts with the app directory's name is not inside it.
  /// </remarks>
  public static bool IsInsideAppDirectory(string root, string appDirectory)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(root);
    ArgumentException.ThrowIfNullOrWhiteSpace(appDirectory);
    // Both paths get a trailing separator, so a root equal to the app directory itself also counts
    // as inside it.
    var child = AppendSeparator(Path.GetFullPath(root));
    var parent = AppendSeparator(Path.GetFullPath(appDirectory));
    return child.StartsWith(parent, HostPaths.Comparison);
  }

  private static string AppendSeparator(string path) =>
    path.EndsWith(Path.DirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;

  // `Path.IsPathRooted` on a non-Windows host answers false for these.
  private static bool IsWindowsDrivePath(string path) =>
    path.Length >= 3 &&
    char.IsAsciiLetter(path[0]) &&
    path[1] == ':' &&
    path[2] is '/' or '\\';

  /// <summary>
  /// CreateDirectory also makes missing parents and leaves existing folders alone. Overridden
  /// folders may lie outside the root.
  /// </summary>
  public void EnsureCreated()
  {
    Directory.CreateDirectory(Root);
    Directory.CreateDirectory(RuntimeRoot);
    Directory.CreateDirectory(ModelsRoot);
    Directory.CreateDirectory(ProjectsRoot);
  }
}
