/*
 * Produces the hashed upload entries for a Secure Cloud job, in the exact order and with exactly
 * the names SecureCloudJobArtifactCollector lists. It first rejects any path list that reaches
 * into a typical user-data root, then builds bytes for each kind. For training, that is a
 * regenerated project document plus each kept photograph, checked against screened hashes when
 * they are given and stripped of location data. For a render, it is only the serialized parameters
 * without local paths. Each listed path is then looked up in a name-to-bytes map and hashed, so a
 * listed name without bytes stops the whole build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Calletec.Core.Project;
using Calletec.Core.Transfer;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Serialization;
using Calletec.Infrastructure.Transfer;

namespace Calletec.Infrastructure.Transport;

/// <summary>
/// Reads the real uploaded shipment from disk and builds the upload entries for a Secure
/// Cloud train or render job.
/// </summary>
public static class SecureCloudJobArtifactEntryBuilder
{
    /// <summary>
    /// Request parameter carrying each screened photograph's SHA-256 (lower-case hex), in
    /// selection order. When present, the bytes read at send time must match before they
    /// are stripped and uploaded.
    /// </summary>
    public const string ScreenedPhotographsParameter = "screenedPhotographsSha256";

    /// <summary>The member's words when the photographs changed after the review sheet.</summary>
    public const string ScreenedSetChangedSentence =
        "A photograph changed after Calletec age-checked it, so the photographs were not uploaded. " +
        "Start the training again.";

    /// <summary>
    /// Builds the upload entries for the job's allow-listed paths; the path set must stay
    /// smaller than syncing a full typical user-data root.
    /// </summary>
    public static async Task<IReadOnlyList<SecureCloudArtifactUploadEntry>> BuildEntriesAsync(
        JobRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var uploadPaths = SecureCloudJobArtifactCollector.ListUploadPaths(request);
        // The guard runs before any photograph is read, so a plan that names a user-data tree
        // fails without touching the disk.
        if (!SecureCloudJobArtifactPlan.IsSmallerThanFullUserDataRoot(uploadPaths))
            throw new InvalidOperationException(
                "Secure Cloud upload set must be smaller than a full user-data sync.");

        if (string.Equals(request.Kind, "train-pipeline", StringComparison.Ordinal))
            return await BuildTrainEntriesAsync(request, uploadPaths, cancellationToken)
                .ConfigureAwait(false);
        if (string.Equals(request.Kind, "render", StringComparison.Ordinal))
            return BuildRenderEntries(request, uploadPaths);

        throw new ArgumentException($"Unsupported Secure Cloud kind '{request.Kind}'.", nameof(request));
    }

    private static async Task<IReadOnlyList<SecureCloudArtifactUploadEntry>> BuildTrainEntriesAsync(
        JobRequest request,
        IReadOnlyList<string> relativePaths,
        CancellationToken cancellationToken)
    {
        // Only requests that name a local path can be built here, so any other training request is
        // refused at this point even though the collector listed paths for it.
        if (!TrainingSetParameters.NamesALocalPath(request.Parameters)
            || !request.Parameters.TryGetValue("project", out var documentPath)
            || string.IsNullOrWhiteSpace(documentPath) || !File.Exists(documentPath))
            throw new InvalidOperationException("Training request must name a readable project document.");

        // The document is read again here. The collector counted kept photographs from its own
        // read, and any plan name left without bytes later throws in RequireBytes.
        var projectJson = await File
            .ReadAllTextAsync(documentPath, cancellationToken)
            .ConfigureAwait(false);
        var project = LikenessProject.FromJson(projectJson);
        var kept = UploadSelection.Accepted(project);
        // The uploaded project document is not the file as read. It is rebuilt through
        // TrainingSetShipment, with each kept image paired to an entry name made from its
        // selection index and its resolved path.
        var byPath = new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal)
        {
            ["project.calletec.json"] = Encoding.UTF8.GetBytes(TrainingSetShipment
                .ForTheObject(
                    project,
                    kept.Select((image, index) => (
                        Image: image,
                        EntryName: TrainingSetShipment.EntryNameFor(
                            index,
                            ProjectImagePaths.Resolve(project, image.Path)))).ToList())
                .ToJson()),
        };

        // The screened list is split on commas, with blanks dropped and whitespace trimmed, so
        // "ab12, cd34," yields two hashes. A value that is present but empty yields none and fails
        // the count check below, because the plan guarantees at least one kept photograph.
        var screened = request.Parameters.TryGetValue(ScreenedPhotographsParameter, out var screenedList)
            ? screenedList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : null;
        if (screened is not null && screened.Length != kept.Count)
            throw new PhotographsNotSentException(ScreenedSetChangedSentence);

        // Photographs are processed in selection order, so screened[index] and the object name
        // photographs/{index} line up with the plan's names. The first failure ends the build
        // before anything is uploaded.
        for (var index = 0; index < kept.Count; index++)
        {
            var photographBytes = await File
                .ReadAllBytesAsync(ProjectImagePaths.Resolve(project, kept[index].Path), cancellationToken)
                .ConfigureAwait(false);
            // Hashes are compared ordinally against lower-case hex, so an upper-case screened
            // value never matches and is treated as a changed photograph.
            if (screened is not null
                && !string.Equals(
                    Convert.ToHexStringLower(SHA256.HashData(photographBytes)),
                    screened[index],
                    StringComparison.Ordinal))
                throw new PhotographsNotSentException(ScreenedSetChangedSentence);
            // Missing data is not permission: photographs that cannot be checked never leave.
            if (!PhotographLocationStripper.CleansPhotograph(photographBytes))
                throw new PhotographNotStrippableException(
                    "A photograph is in a format Calletec cannot remove location data from, " +
                    "so the photographs were not uploaded. Save it as a JPEG or PNG, then try again.");
            // Only the stripped bytes are stored, so the hash that ToEntry later records is of
            // these bytes, not of the screened original.
            var cleaned = PhotographLocationStripper.Strip(photographBytes);
            var objectName = "photographs/"
                + index.ToString(CultureInfo.InvariantCulture);
            byPath[objectName] = cleaned;
        }

        // Entries follow the plan's order, and bytes built for a name the plan does not list are
        // not uploaded.
        return relativePaths.Select(path => ToEntry(path, RequireBytes(byPath, path))).ToList();
    }

    private static IReadOnlyList<SecureCloudArtifactUploadEntry> BuildRenderEntries(
        JobRequest request,
        IReadOnlyList<string> relativePaths)
    {
        // Unlike the collector, which accepts a shipment, this builder requires a checkpoint path
        // for a render and refuses a shipment parameter outright.
        if (RenderShipmentParameters.TryRead(request.Parameters, out _))
            throw new InvalidOperationException(
                "Secure Cloud render upload requires a local likeness path.");

        if (!request.Parameters.TryGetValue("checkpoint", out var checkpoint)
            || string.IsNullOrWhiteSpace(checkpoint) || !File.Exists(checkpoint))
            throw new InvalidOperationException("Render request must name a readable likeness path.");

        _ = RenderShipment.FileNameFor(checkpoint);

        // Likeness and scene files stay on this computer; only the parameters without local paths leave.
        var parametersBytes = JsonSerializer.SerializeToUtf8Bytes(
            RenderShipmentParameters.WithoutLocalPaths(request.Parameters),
            InfrastructureJsonContext.Default.IReadOnlyDictionaryStringString);

        // The map holds only the sidecar, so the render plan's single name is the only entry that
        // can be built.
        var byPath = new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal)
        {
            [SecureCloudJobArtifactPlan.ScenesParametersObjectName] = parametersBytes,
        };

        return relativePaths.Select(path => ToEntry(path, RequireBytes(byPath, path))).ToList();
    }

    // Fails closed on any allow-listed path that has no built bytes.
    private static ReadOnlyMemory<byte> RequireBytes(
        Dictionary<string, ReadOnlyMemory<byte>> byPath,
        string path) =>
        byPath.TryGetValue(path, out var bytes)
            ? bytes
            : throw new InvalidOperationException($"Missing artifact bytes for '{path}'.");

    /// <summary>
    /// Each entry carries its content, its length and the SHA-256 of that content in lower-case
    /// hex. For a photograph, that hash is of the stripped bytes.
    /// </summary>
    private static SecureCloudArtifactUploadEntry ToEntry(string path, ReadOnlyMemory<byte> bytes)
    {
        var digest = SHA256.HashData(bytes.Span);
        var hex = Convert.ToHexString(digest).ToLowerInvariant();
        return new SecureCloudArtifactUploadEntry
        {
            Path = path,
            Sha256 = hex,
            Length = bytes.Length,
            Content = bytes,
        };
    }
}
