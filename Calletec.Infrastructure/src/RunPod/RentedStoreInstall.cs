/*
 * Gives each install a twelve-hex-character tag kept in a file under the settings folder, so store
 * names can be traced back to the install that made them. The first read writes the tag. Processes
 * racing to create the file settle on whichever one wrote first. When the file cannot be read or
 * written, the call returns a fresh tag that is never saved, so later calls may return a different
 * one.
 */
using System.Globalization;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// The install's own tag and where it lives on disk: the sweep deletes one install's
/// stores by reading the tag out of every name. The tag is a twelve-hex draw written once
/// next to the settings, first writer wins across processes; where the tag file cannot be
/// used the tag is a fresh draw.
/// </summary>
public static class RentedStoreInstall
{
    /// <summary>
    /// The tag's file under the install's settings folder.
    /// </summary>
    public const string FileName = "rented-store-install";

    /// <summary>
    /// A new tag: the first twelve hex characters of a fresh GUID.
    /// </summary>
    public static string Mint() =>
        Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture)[..12];

    /// <summary>
    /// The install's tag, writing it on first use: what survives one boot, so a store
    /// the install stopped tracking still carries it. Any failure writing falls back to
    /// <see cref="Mint"/> for the call.
    /// </summary>
    public static string ReadOrMint(string appDataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appDataRoot);
        // The path is appDataRoot/settings/rented-store-install.
        var path = Path.Combine(appDataRoot, "settings", FileName);
        try
        {
            // A file that already holds a valid tag always wins over a new one.
            if (TryRead(path, out var existing))
            {
                return existing;
            }

            var minted = Mint();
            // The settings folder may not exist on first run; creating it is a no-op when it does.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The tag is written whole to a file of this call's own first, so the tag file never
            // appears half written to another process.
            var staged = path + "." + minted + ".tmp";
            File.WriteAllText(staged, minted);
            try
            {
                // Move throws IOException if the file already exists, and that is what lets
                // the first writer win.
                File.Move(staged, path);
            }
            catch (IOException) when (File.Exists(path))
            {
                // First-writer-wins across instances racing their first creation: read
                // what won. If it holds no usable tag, it is overwritten with this one.
                if (TryRead(path, out var won))
                {
                    return won;
                }

                // Reached when the winning file holds something that is not a valid tag; it is
                // replaced with this call's tag.
                File.WriteAllText(path, minted);
            }
            finally
            {
                File.Delete(staged);
            }

            return minted;
        }
        catch (IOException)
        {
            // The fresh tag is not saved, so a later call may return a different tag and stores
            // named with this one may not match it.
            return Mint();
        }
        catch (UnauthorizedAccessException)
        {
            return Mint();
        }
    }

    private static bool TryRead(string path, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? tag)
    {
        // A missing file gives null and surrounding whitespace is trimmed; validity is left to
        // IsAnInstallTag.
        tag = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        return RentedRunStore.IsAnInstallTag(tag);
    }
}
