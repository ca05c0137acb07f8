/*
 * Reads the host's machine id by trying the systemd file and then the dbus one, returning the
 * first trimmed, non-blank content. The result has three states so the fingerprint can tell
 * absence from failure. Absence means no file or only empty files; failure means an I/O or
 * permission error on some file with no id found after it. The public overload fixes the file list
 * and uses File.ReadAllText, and the internal one takes both as parameters.
 */
using System.IO;
using System.Security.Cryptography;

namespace Calletec.Infrastructure.Licensing;

/// <summary>
/// Linux's host-generated identity evidence, used by the machine fingerprint.
/// <c>/etc/machine-id</c> is the systemd machine id; the dbus twin backs it for a box without
/// systemd. A present but empty file reads as no evidence, so detection falls through the
/// same way everywhere.
/// </summary>
internal static class LinuxHostIdentity
{
    private static readonly string[] MachineIdFiles = ["/etc/machine-id", "/var/lib/dbus/machine-id"];

    /// <summary>
    /// The first trimmed, non-empty machine id among the conventional files, else nothing - a
    /// missing file or an empty one both read as no evidence there, and detection falls through
    /// to the next file or to the fallback bind.
    /// </summary>
    public static LinuxMachineFingerprint.MachineIdRead ReadMachineId() =>
        ReadMachineId(MachineIdFiles, File.ReadAllText);

    /// <summary>
    /// The seam: walks <paramref name="files"/> through <paramref name="readAllText"/>. A directory
    /// squatting on a conventional path is skipped and the walk continues to the next file. A file
    /// that could not be read marks the result <see cref="LinuxMachineFingerprint.MachineIdRead.Failed"/>
    /// when no later file yields an id; otherwise nothing found is
    /// <see cref="LinuxMachineFingerprint.MachineIdRead.Absent"/>.
    /// </summary>
    internal static LinuxMachineFingerprint.MachineIdRead ReadMachineId(
        IReadOnlyList<string> files,
        Func<string, string> readAllText)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(readAllText);
        var unreadable = false;
        foreach (var file in files)
        {
            // A directory at the path would make the read throw one of the exceptions caught below
            // and mark the result unreadable; skipping it here counts it as absence.
            if (Directory.Exists(file))
            {
                continue;
            }

            try
            {
                var id = readAllText(file).Trim();
                // A whitespace-only file trims to empty, so the walk moves on exactly as it does
                // for a missing file.
                if (id.Length > 0)
                {
                    return LinuxMachineFingerprint.MachineIdRead.Of(id);
                }
            }
            catch (FileNotFoundException)
            {
                // Absence is the expected outcome walking the files in turn.
            }
            catch (DirectoryNotFoundException)
            {
                // Same expected absence when machine-id's own directory is missing.
            }
            catch (IOException)
            {
                // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
                // they must be caught above this clause to count as absence rather than failure.
                unreadable = true;
            }
            catch (UnauthorizedAccessException)
            {
                unreadable = true;
            }
        }

        // An id found in a later file wins over an earlier failure. An unreadable first file
        // followed by a readable second one returns that id, while an unreadable first file and a
        // missing second one yields Failed.
        return unreadable ? LinuxMachineFingerprint.MachineIdRead.Failed : LinuxMachineFingerprint.MachineIdRead.Absent;
    }
}
