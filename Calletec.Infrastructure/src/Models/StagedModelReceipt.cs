/*
 * Keeps a JSON receipt beside a staged artefact, recording its catalogue digest, length, id,
 * source URL and staging time. Later code can then tell which bytes a download proved without
 * hashing the file again. Writers call WriteForLanded, which refuses when the catalogue has no
 * digest or length, or when the file on disk has another length; it then hands off to TryWrite.
 * Readers use TryRead and Describes, and Remove clears the record. File-system failures come back
 * as false or null instead of exceptions.
 */
using System.IO;
using System.Text.Json;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Models;

/// <summary>A small record of which catalogue bytes a download proved, kept beside them.</summary>
public sealed record StagedModelReceipt(
    string         Id,
    string         Sha256,
    long           Length,
    DateTimeOffset StagedUtc,
    Uri            SourceUrl)
{
    /// <summary>Appended to the artefact's file name.</summary>
    public const string Suffix = ".calletec.json";

    /// <summary>Where the receipt for <paramref name="fileName"/> lives under the shared root.</summary>
    public static string PathFor(string modelsRoot, string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelsRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        // For "a.bin" the receipt is "a.bin.calletec.json" in modelsRoot, next to the artefact
        // when the artefact is staged in that same folder.
        return Path.Combine(modelsRoot, fileName + Suffix);
    }

    /// <summary>Reads the receipt, or <see langword="null"/> when there is none to trust.</summary>
    /// <remarks>Unreadable and absent are the same answer.</remarks>
    public static StagedModelReceipt? TryRead(string modelsRoot, string fileName)
    {
        // Blank arguments throw from PathFor here, outside the try, so only I/O and parse failures
        // turn into null.
        var path = PathFor(modelsRoot, fileName);
        try
        {
            // A file deleted between the existence check and the read raises an IOException, which
            // the filter below also maps to null.
            return File.Exists(path)
                ? JsonSerializer.Deserialize(File.ReadAllText(path), InfrastructureJsonContext.Default.StagedModelReceipt)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Records which catalogue bytes were downloaded for an artefact now on disk.</summary>
    /// <returns><see langword="false"/> when the artefact names no digest or length, or when the receipt was not written.</returns>
    public static bool WriteForLanded(string modelsRoot, ModelArtifactDescriptor artifact, DateTimeOffset stagedUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelsRoot);
        ArgumentNullException.ThrowIfNull(artifact);

        // An empty or null digest, or a missing length, means there is nothing to prove, so no
        // receipt is written.
        if (artifact.ExpectedSha256 is not { Length: > 0 } sha
            || artifact.ExpectedLength is not (> 0 and var length))
        {
            return false;
        }

        // Every value in the receipt is copied from the catalogue descriptor; the file on disk is
        // not hashed.
        return WriteForLanded(modelsRoot, artifact.FileName, new StagedModelReceipt(artifact.Id, sha, length, stagedUtc, artifact.Url));
    }

    /// <inheritdoc cref="WriteForLanded(string, ModelArtifactDescriptor, DateTimeOffset)" />
    /// <remarks>Writes the given receipt as it is handed over; nothing is recomputed.</remarks>
    public static bool WriteForLanded(string folder, string fileName, StagedModelReceipt receipt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentNullException.ThrowIfNull(fileName);
        ArgumentNullException.ThrowIfNull(receipt);

        // A receipt is only written for a file whose length matches it.
        try
        {
            var fileInfo = new FileInfo(Path.Combine(folder, fileName));
            // Only the length is compared. A catalogue length of 1000 against a 999-byte file
            // returns false and writes nothing, while a same-length file with different content
            // still gets a receipt.
            if (fileInfo.Exists is false || fileInfo.Length != receipt.Length)
            {
                return false;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        return TryWrite(folder, fileName, receipt);
    }

    /// <summary>Attempts to write the given receipt; returns false on I/O failure.</summary>
    internal static bool TryWrite(string modelsRoot, string fileName, StagedModelReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);

        try
        {
            // Creates the root when it is missing; an existing folder is left as it is.
            Directory.CreateDirectory(modelsRoot);
            // Overwrites any earlier receipt for the same file name.
            File.WriteAllText(
                PathFor(modelsRoot, fileName),
                JsonSerializer.Serialize(receipt, InfrastructureJsonContext.Default.StagedModelReceipt));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Removes the receipt for <paramref name="fileName"/>, whether or not one is there.</summary>
    public static void Remove(string modelsRoot, string fileName)
    {
        try
        {
            // File.Delete does nothing when the file is absent, so a missing receipt needs no
            // check first.
            File.Delete(PathFor(modelsRoot, fileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Whether this receipt describes bytes of the given length and, when one is given, digest.</summary>
    /// <remarks>
    /// The length must always match; the digest is compared only when the caller has one.
    /// </remarks>
    public bool Describes(long? actualLength, string? actualSha256)
        => actualLength == Length
           && (actualSha256 is null || string.Equals(actualSha256, Sha256, StringComparison.OrdinalIgnoreCase));
}
