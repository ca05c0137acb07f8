/*
 * Decides whether a file, or a whole folder, is Calletec's own model material. IsCalletecs checks
 * a single file in turn against a receipt name, a downloader sidecar, a receipt beside the file,
 * and the exact size and hash of a known older model. HoldsOnlyCalletecFiles applies IsCalletecs
 * to every file found recursively, and ModelsLocation.Choose uses it to refuse someone else's
 * folder. Read and access errors count as "not ours", so a folder that cannot be fully inspected
 * is refused. WriteReceiptForLanded writes the receipts that make later files recognisable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.IO;
using System.Security.Cryptography;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Models;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>
/// Tells the program's own model files from anything else in the models folder.
///
/// This is what keeps moving the models folder from adopting somebody else's work: a
/// folder that holds files Calletec does not recognise is not moved onto.
/// </summary>
public static class ModelFiles
{
    /// <summary>
    /// Models that existed before receipts did. A folder holding one of these is
    /// recognisably Calletec's even without a receipt. Each is held to its exact name,
    /// size and SHA-256, so a file is never recognised by name alone.
    /// </summary>
    private static readonly (string File, long Length, string Sha256)[] RemovedRegistryModels =
    [
        ("RealESRGAN_x4plus.pth", 67_040_989L,
            "4fa0d38905f75ac06eb49a7951b426670021be3018265fd191d2125df9d682f1"),
    ];

    /// <summary>
    /// The names of the models above.
    /// </summary>
    public static IReadOnlyList<string> RemovedRegistryFiles { get; } =
        [.. RemovedRegistryModels.Select(model => model.File)];

    /// <summary>The largest sidecar worth reading; anything bigger is not one of ours.</summary>
    private const long MaxSidecarBytes = 64 * 1024;

    /// <summary>
    /// True for a file Calletec owns as a model: a receipt, a file with a receipt beside
    /// it, a download still partly down, or one of the older models whose exact bytes are
    /// recorded.
    /// </summary>
    public static bool IsCalletecs(string file)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(file);

        var name = Path.GetFileName(file);
        // A receipt counts by its name alone, without reading it. The comparison is ordinal, so
        // the suffix must match in case.
        if (name.EndsWith(".calletec.json", StringComparison.Ordinal))
        {
            return true;
        }

        try
        {
            // A sidecar is judged by its own contents. A ".part" file is judged by its sidecar, so
            // "x.bin.part" needs a valid "x.bin.part.meta" beside it, or the partial download is
            // not recognised.
            if (name.EndsWith(".part.meta", StringComparison.Ordinal))
            {
                return IsDownloaderSidecar(file);
            }

            if (name.EndsWith(".part", StringComparison.Ordinal))
            {
                return IsDownloaderSidecar(file + ".meta");
            }

            // A file with its receipt beside it is one Calletec put there.
            if (File.Exists(file + ".calletec.json"))
            {
                return true;
            }

            // Names are compared with the host's path comparison. The first name that matches
            // decides the answer by its hash alone.
            foreach (var (removedModelName, removedModelLength, removedModelSha256) in RemovedRegistryModels)
            {
                if (string.Equals(name, removedModelName, HostPaths.Comparison))
                {
                    return HasRecordedBytes(file, removedModelLength, removedModelSha256);
                }
            }

            return false;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// True for what the downloader keeps beside a model that is still coming down. Held
    /// to its own shape and its own byte budget, so a stray `meta` file cannot welcome
    /// anything into the folder.
    /// </summary>
    private static bool IsDownloaderSidecar(string meta)
    {
        var info = new FileInfo(meta);
        // The size cap is checked before reading, so a 70,000-byte meta file is refused unread,
        // because the limit is 65,536 bytes.
        if (!info.Exists || info.Length > MaxSidecarBytes)
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(meta));
            var root = document.RootElement;
            // The sidecar must be a JSON object with an absolute URI string in finalUrl and a
            // positive 64-bit expectedLength. A relative URL, an expectedLength of 0, or a
            // fractional number all fail.
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("finalUrl", out var finalUrl)
                && finalUrl.ValueKind == JsonValueKind.String
                && Uri.TryCreate(finalUrl.GetString(), UriKind.Absolute, out _)
                && root.TryGetProperty("expectedLength", out var length)
                && length.ValueKind == JsonValueKind.Number
                && length.TryGetInt64(out var bytes)
                && bytes > 0;
        }
        catch (JsonException)
        {
            // Malformed JSON is false here. Read errors propagate and are turned into false by the
            // catch in IsCalletecs.
            return false;
        }
    }

    /// <summary>
    /// True when the file is present with exactly the length and SHA-256 recorded for it.
    /// The length is only a cheap first test; the hash is the proof.
    /// </summary>
    internal static bool HasRecordedBytes(string file, long length, string sha256)
    {
        var info = new FileInfo(file);
        // The length check spares hashing any file of the wrong size.
        if (!info.Exists || info.Length != length)
        {
            return false;
        }

        // The whole file is hashed. The lowercase hex is compared ordinally, so a recorded hash
        // only matches if it is written in lowercase.
        using var stream = File.OpenRead(file);
        return string.Equals(
            Convert.ToHexStringLower(SHA256.HashData(stream)),
            sha256, StringComparison.Ordinal);
    }

    /// <summary>
    /// True when the folder holds nothing Calletec did not put there. An empty or
    /// not-yet-created folder passes. A link or junction anywhere inside fails.
    /// </summary>
    public static bool HoldsOnlyCalletecFiles(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);

        try
        {
            if (!Directory.Exists(folder))
            {
                // A folder that does not exist yet passes; Commit creates it afterwards.
                return true;
            }

            // IgnoreInaccessible false makes an unreadable subfolder throw and fail the test
            // instead of being skipped. AttributesToSkip None makes hidden and system entries get
            // examined too.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = false,
                AttributesToSkip = FileAttributes.None,
            };

            foreach (var entry in Directory.EnumerateFileSystemEntries(folder, "*", options))
            {
                // Any link or junction fails at once, whatever it points to, before the file test
                // runs.
                if (File.GetAttributes(entry).HasFlag(FileAttributes.ReparsePoint))
                {
                    return false;
                }

                // Directories pass on their own; only the files inside them are judged.
                if (File.Exists(entry) && !IsCalletecs(entry))
                {
                    return false;
                }
            }

            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Any read or access error anywhere in the walk refuses the whole folder.
            return false;
        }
    }

    /// <summary>
    /// Writes the receipt for a staged model that verified and was moved into
    /// <paramref name="modelsRoot"/>. Returns false when the receipt could not be written.
    /// </summary>
    public static bool WriteReceiptForLanded(
        string modelsRoot,
        ModelArtifactDescriptor artifact,
        DateTimeOffset stagedUtc) =>
        StagedModelReceipt.WriteForLanded(modelsRoot, artifact, stagedUtc);
}
