/*
 * The length of a file in the model store as it stands on disk, or null where there is none (or it
 * cannot be read), so a staged copy is compared with its expected length without throwing.
 */
namespace DradeDor.Onboarding.Acquisition;

/// <summary>Reads what a staged file holds.</summary>
internal static class StagedFile
{
    /// <summary>The file's length in bytes; null when it is missing or cannot be read.</summary>
    public static long? LengthOrNull(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
