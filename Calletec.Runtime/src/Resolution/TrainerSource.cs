/*
 * Places the pinned trainer's source tree under the runtime root. The training environment installs
 * the trainer as a pinned wheel; the trainer is launched from a source tree (src/<package>), so the
 * installed package is copied there once, beside a marker naming the revision it came from. A later
 * check finds the tree present only when the marker names the pinned revision and the package is
 * there.
 */
namespace Calletec.Runtime.Resolution;

public static class TrainerSource
{
    /// <summary>The trainer's import package, as installed in site-packages and laid under src/.</summary>
    public const string PackageName = "musubi_tuner";

    /// <summary>The file in the trainer directory that names the revision its source came from.</summary>
    public const string RevisionFileName = ".calletec-revision";

    /// <summary>The trainer directory under the runtime root; null when no root is set.</summary>
    public static string? DirectoryFor(string? runtimeRoot)
        => string.IsNullOrWhiteSpace(runtimeRoot) ? null : Path.Combine(runtimeRoot, "musubi-tuner");

    /// <summary>Where the training environment holds the installed trainer package.</summary>
    public static string InstalledPackageDirectory(ResolvedEnvironment resolved, string pythonVersion)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        var sitePackages = OperatingSystem.IsWindows()
            ? Path.Combine(resolved.EnvironmentDirectory, "Lib", "site-packages")
            : Path.Combine(resolved.EnvironmentDirectory, "lib", "python" + pythonVersion, "site-packages");
        return Path.Combine(sitePackages, PackageName);
    }

    /// <summary>Whether the directory is one the source can be placed under: given and rooted.</summary>
    public static bool IsRequired(string? trainerDirectory)
        => !string.IsNullOrWhiteSpace(trainerDirectory) && Path.IsPathRooted(trainerDirectory);

    /// <summary>Whether the trainer directory holds the source at the pinned revision.</summary>
    public static bool ArePresent(string? trainerDirectory, string revision, string? installedPackageDirectory)
    {
        if (string.IsNullOrWhiteSpace(trainerDirectory))
        {
            return false;
        }

        try
        {
            var marker = Path.Combine(trainerDirectory, RevisionFileName);
            return File.Exists(marker)
                   && string.Equals(File.ReadAllText(marker).Trim(), revision, StringComparison.Ordinal)
                   && Directory.EnumerateFiles(Path.Combine(trainerDirectory, "src", PackageName), "*.py").Any();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The trainer directory under the root when the source is present there at the revision; else null.</summary>
    public static string? DirectoryIfPresent(string? runtimeRoot, string revision, string? installedPackageDirectory)
    {
        var directory = DirectoryFor(runtimeRoot);
        return ArePresent(directory, revision, installedPackageDirectory) ? directory : null;
    }

    /// <summary>
    /// Copies the installed trainer package into the trainer directory's src/ and marks the revision.
    /// Returns false with a reason when the package is not installed or the copy fails.
    /// </summary>
    public static (bool Placed, string? Message) Ensure(
        string revision,
        string trainerDirectory,
        string? installedPackageDirectory,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(revision);
        ArgumentException.ThrowIfNullOrWhiteSpace(trainerDirectory);
        if (ArePresent(trainerDirectory, revision, installedPackageDirectory))
        {
            return (true, null);
        }

        if (string.IsNullOrWhiteSpace(installedPackageDirectory) || !Directory.Exists(installedPackageDirectory))
        {
            return (false, "The trainer package is not installed in the training environment.");
        }

        var target = Path.Combine(trainerDirectory, "src", PackageName);
        var part = target + ".part";
        try
        {
            if (Directory.Exists(part))
            {
                Directory.Delete(part, recursive: true);
            }

            foreach (var file in Directory.EnumerateFiles(installedPackageDirectory, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var relative = Path.GetRelativePath(installedPackageDirectory, file);
                if (relative.Split(Path.DirectorySeparatorChar).Contains("__pycache__"))
                {
                    continue;
                }

                var destination = Path.Combine(part, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(file, destination, overwrite: true);
            }

            if (Directory.Exists(target))
            {
                Directory.Delete(target, recursive: true);
            }

            Directory.Move(part, target);
            File.WriteAllText(Path.Combine(trainerDirectory, RevisionFileName), revision);
            return (true, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return (false, $"The trainer directory could not be placed: {exception.Message}");
        }
    }
}
