/*
 * Works out where an artifact's file goes under a models folder and how many of its bytes are
 * already on disk, counting the finished file first and its partial download otherwise.
 */
using Calletec.Infrastructure.Models;

namespace DradeDor.Onboarding.Acquisition;

public sealed class FileSystemDownloadStagingProbe : IDownloadStagingProbe
{
    public string DestinationFor(string modelsRoot, ModelArtifactDescriptor artifact)
    {
        ArgumentException.ThrowIfNullOrEmpty(modelsRoot);
        ArgumentNullException.ThrowIfNull(artifact);

        return Path.Combine(modelsRoot, artifact.FileName);
    }

    public long StagedBytes(string modelsRoot, ModelArtifactDescriptor artifact)
    {
        // The file's own length while it is under its own name, else whatever of it is still
        // under the download's partial name.
        var destination = DestinationFor(modelsRoot, artifact);
        var saved = LengthOrZero(destination);
        // A finished file that exists but is empty also falls through to the partial file's
        // length.
        return saved > 0 ? saved : LengthOrZero(destination + ".part");
    }

    // A number rather than a throw: the only caller asks what is on disk, and "nothing there,
    // or nothing readable" is the same answer to that.
    private static long LengthOrZero(string path)
    {
        try
        {
            // The catches cover the file being removed or locked between the existence check and
            // reading its length.
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }
        catch (IOException)
        {
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
