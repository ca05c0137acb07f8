/*
 * Turns a job request into the ordered list of relative object names that may be uploaded for it,
 * choosing the path by the request kind. Train requests read the project document from disk to
 * count the photographs the upload selection keeps, then hand that count to
 * SecureCloudJobArtifactPlan. Render requests resolve a likeness file name only to pass it to the
 * plan, which returns just the parameters sidecar. SecureCloudJobArtifactEntryBuilder calls this
 * first and then builds bytes for exactly these names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Calletec.Core.Project;
using Calletec.Core.Transfer;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Transfer;

namespace Calletec.Infrastructure.Transport;

/// <summary>
/// Lists the upload object names for a Secure Cloud <c>render</c> or train job.
/// </summary>
public static class SecureCloudJobArtifactCollector
{
    /// <summary>
    /// Relative upload object names, in leg order — <c>project.calletec.json</c> first, then
    /// one entry per kept photograph; a render names only its parameters sidecar.
    /// </summary>
    public static IReadOnlyList<string> ListUploadPaths(JobRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Kinds are matched ordinally, so "Render" or "train-pipeline " with a trailing space
        // falls through to the exception below.
        if (string.Equals(request.Kind, "train-pipeline", StringComparison.Ordinal))
            return ListTrainPaths(request);
        if (string.Equals(request.Kind, "render", StringComparison.Ordinal))
            return ListScenesRenderPaths(request);
        throw new ArgumentException($"Unsupported Secure Cloud kind '{request.Kind}'.", nameof(request));
    }

    private static IReadOnlyList<string> ListTrainPaths(JobRequest request)
    {
        // A local-path request must name an existing project file. The document is read here only
        // to count kept photographs, and a count of zero makes the plan throw
        // ArgumentOutOfRangeException.
        if (TrainingSetParameters.NamesALocalPath(request.Parameters))
        {
            var documentPath = request.Parameters.GetValueOrDefault("project");
            if (string.IsNullOrWhiteSpace(documentPath) || !File.Exists(documentPath))
                throw new InvalidOperationException("Training request must name a readable project document.");
            return SecureCloudJobArtifactPlan.TrainUploadRelativePaths(CountKeptPhotographs(documentPath));
        }

        if (TrainingSetParameters.IsShipped(request.Parameters))
            return SecureCloudJobArtifactPlan.TrainUploadRelativePaths(keptPhotographCount: 1);

        throw new InvalidOperationException("Training request must name local paths or a shipped set.");
    }

    private static IReadOnlyList<string> ListScenesRenderPaths(JobRequest request)
    {
        string likenessFileName;
        // A shipment in the parameters wins over a checkpoint path. With neither, or with a blank
        // checkpoint, the request is refused.
        if (RenderShipmentParameters.TryRead(request.Parameters, out var shipped))
            likenessFileName = shipped.FileName;
        else if (request.Parameters.TryGetValue("checkpoint", out var checkpointPath)
            && !string.IsNullOrWhiteSpace(checkpointPath))
            likenessFileName = RenderShipment.FileNameFor(checkpointPath);
        else
            throw new InvalidOperationException("Render request must name a likeness path or shipment.");

        // The plan only checks that the name is not blank, and the list it returns never includes
        // the likeness itself.
        return SecureCloudJobArtifactPlan.ScenesRenderUploadRelativePaths(likenessFileName);
    }

    /// <summary>
    /// Number of photographs the project document's upload selection keeps.
    /// </summary>
    private static int CountKeptPhotographs(string documentPath) =>
        UploadSelection.Accepted(LikenessProject.FromJson(File.ReadAllText(documentPath))).Count;

}
