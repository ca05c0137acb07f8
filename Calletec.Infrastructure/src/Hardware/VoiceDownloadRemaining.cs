/*
 * Adds up the voice-model bytes still to arrive: the shared weight artifacts under the weights
 * folder, plus the shipped voice recipe files under a likeness's recipe folder.
 */
using System;
using System.IO;
using System.Linq;
using Calletec.Core.ModelChoice;
using Calletec.Infrastructure.Models;

namespace Calletec.Infrastructure.Hardware;

/// <summary>
/// The bytes that have not yet reached the likeness folder: a file counts as arrived once it is there
/// with the expected length.
/// </summary>
internal static class VoiceDownloadRemaining
{
    /// <param name="recipeFolder">The likeness's voice recipe folder, or <see langword="null"/> when it has none.</param>
    public static long Bytes(string weightsDirectory, string? recipeFolder)
    {
        // A weight file with no expected length counts as 0 whether or not it exists, and with no
        // recipe folder every recipe file counts at full length.
        ArgumentException.ThrowIfNullOrWhiteSpace(weightsDirectory);
        return VoiceModelArtifacts.All.Sum(file =>
            StillToCome(Path.Combine(weightsDirectory, file.FileName), file.ExpectedLength))
            + (ShippedModelChoice.Voice.Files.Sum(file =>
                recipeFolder is null ? file.Length : StillToCome(Path.Combine(recipeFolder, file.Path), file.Length)));
    }

    private static long StillToCome(string path, long length)
    {
        try
        {
            var info = new FileInfo(path);
            // Any length mismatch counts the whole file, not the difference; a 1000-byte file with
            // 600 bytes on disk still counts as 1000.
            return info.Exists && info.Length == length ? 0 : length;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A path that cannot be inspected counts as not yet arrived.
            return length;
        }
    }
}
