/*
 * Defines the fixed object names a Secure Cloud job may upload, and the check that keeps those
 * names out of a typical user-data root. A train plan is the project document followed by one
 * numbered photograph name per kept photograph. A render plan is only the parameters sidecar.
 * IsSmallerThanFullUserDataRoot compares each name against the top-level entry list, and the entry
 * builder rejects any plan that fails it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calletec.Infrastructure.Transport;

/// <summary>
/// Source-file allow list for a Secure Cloud train or render job. The workstation must never
/// upload the whole user-data root.
/// </summary>
public static class SecureCloudJobArtifactPlan
{
    /// <summary>Transit wording for customer-data uploads.</summary>
    public const string TransitChannel =
        "HTTPS (TLS 1.2+) to the Calletec Secure Cloud control plane";

    /// <summary>Parameters sidecar uploaded for a scenes render (likeness bytes are not).</summary>
    public const string ScenesParametersObjectName = "scenes-parameters.json";

    /// <summary>
    /// User-data-root tree entries a full sync would enumerate — the upload plan must stay
    /// smaller than this whole surface.
    /// </summary>
    public static IReadOnlyList<string> TypicalUserDataRootTopLevelEntries { get; } =
    [
        "projects",
        "models",
        "settings",
        "store-sessions",
        "measurements",
        "journal",
        "runtime",
        "licensing",
    ];

    /// <summary>
    /// Upload paths for a <c>train-pipeline</c> request: project document + kept photographs only.
    /// </summary>
    public static IReadOnlyList<string> TrainUploadRelativePaths(int keptPhotographCount)
    {
        // At least one photograph is required. For a count of 3, the list is
        // project.calletec.json, photographs/0, photographs/1 and photographs/2.
        ArgumentOutOfRangeException.ThrowIfLessThan(keptPhotographCount, 1);
        var paths = new List<string>(capacity: keptPhotographCount + 1) { "project.calletec.json" };
        for (var index = 0; index < keptPhotographCount; index++)
            paths.Add($"photographs/{index.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        return paths;
    }

    /// <summary>
    /// Upload paths for a <c>render</c> request: only the parameters sidecar. The checkpoint,
    /// project, and likeness never leave.
    /// </summary>
    public static IReadOnlyList<string> ScenesRenderUploadRelativePaths(string likenessFileName)
    {
        // The file name is validated but does not shape the result.
        ArgumentException.ThrowIfNullOrWhiteSpace(likenessFileName);
        return [ScenesParametersObjectName];
    }

    /// <summary>
    /// <c>true</c> when no upload path falls inside a typical user-data root tree.
    /// </summary>
    public static bool IsSmallerThanFullUserDataRoot(IReadOnlyCollection<string> uploadPaths)
    {
        ArgumentNullException.ThrowIfNull(uploadPaths);
        // A name fails when it equals a root entry, or starts with one followed by either slash,
        // ignoring case. So "Models\a" and "journal" fail, while "photographs/0" and "projectsX"
        // pass.
        return !uploadPaths.Any(path =>
            TypicalUserDataRootTopLevelEntries.Any(root =>
                string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)));
    }
}
