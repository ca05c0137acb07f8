/*
 * Turns a render-model arrival snapshot and the worker's free-text failure reason into a typed
 * RenderSetupGap, or null when nothing is recognised. Classify checks in a fixed order: a model
 * still arriving wins over any reason, then missing-model phrasing, then digest-only drift (no
 * gap), then broken-runtime phrasing. The private matchers are substring tests. OwnerSafeDetail
 * strips digest-drift lines before a reason is shown. PassageReminder and SettingsGapFor reuse the
 * same snapshot and gap to build the passage wait line and the Settings-side gap.
 */
using DradeDor.Sections.Settings;

namespace DradeDor.Ceremony.Passage;

/// <summary>
/// Typed render-setup kind from the Train worker's honest <c>Reason</c>
/// plus the render-model arrival snapshot. Keeps English substring matching
/// out of XAML and out of <see cref="CrownSurfaceViewModel"/> branching.
/// </summary>
public static class RenderSetupGapClassifier
{
    /// <summary>
    /// Matches the Train worker's missing-file vocabulary in practice without
    /// exhaustively enumerating every possible model path string. Unknown or
    /// absent phrasing yields no gap.
    /// </summary>
    public static RenderSetupGap? Classify(RenderModelArrival? arrival, string? workerReason)
    {
        // A snapshot that is present but not here short-circuits every other check, so even a
        // broken-runtime reason reads as ArrivingModel until the model is here; a null arrival
        // skips this branch.
        if (arrival is { IsHere: false } arriving)
            return new RenderSetupGap(RenderSetupKind.ArrivingModel,
                arriving.Waiting ?? "Training continues, and the picture model can download in the background while it runs.",
                Detail: null,
                PromisesScenes: false);

        // Missing-model phrasing is tested before any digest rule, so a reason that mentions both
        // "render model" and "Recorded manifest digest" lands here, not in the drift or runtime
        // branches.
        if (IsMissingModel(workerReason))
        {
            // The artifact id is inferred from the same reason text, and only that id decides
            // between the unseen and missing cases below.
            var scopedId = NamedToolsGapClassifier.InferMissingModelArtifactId(workerReason);
            if (scopedId is null)
            {
                // No repairable catalogue id — never offer the wrong per-model label.
                return new RenderSetupGap(RenderSetupKind.BrokenRuntime,
                    "The first scene could not be rendered. Your likeness is kept. Repair the tools in Settings, then make a scene.",
                    OwnerSafeDetail(workerReason),
                    PromisesScenes: false);
            }

            // Unseen only when the snapshot says the model is here and the inferred id is exactly
            // "dit-turbo-bf16" (case-sensitive); a null arrival or any other id reads as
            // MissingModel.
            var onDiskUnseen = arrival is { IsHere: true }
                && string.Equals(scopedId, "dit-turbo-bf16", StringComparison.Ordinal);

            // Unlike the runtime branches, the missing-model gap carries the raw reason as detail,
            // not passed through OwnerSafeDetail.
            return new RenderSetupGap(
                onDiskUnseen ? RenderSetupKind.UnseenModel : RenderSetupKind.MissingModel,
                onDiskUnseen
                    ? "The render model is on this machine, but the render tools could not find it. Your likeness is kept."
                    : "The render model is not on this machine yet. Your likeness is kept.",
                workerReason,
                PromisesScenes: false);
        }

        // C1/C2: digest-only stamp/pins disagreement — honestly current, not a
        // broken runtime. Read-only diagnostic inference.
        if (IsStampOnlyDigestDrift(workerReason))
            return null;

        // Missing packages, pins, or package manifest drift — real Runtime.
        if (IsBrokenRuntime(workerReason))
            return new RenderSetupGap(RenderSetupKind.BrokenRuntime,
                "The first scene could not be rendered. Your likeness is kept. Repair the tools in Settings, then make a scene.",
                OwnerSafeDetail(workerReason),
                PromisesScenes: false);

        // Null, blank or unrecognised reasons, with the model here or no snapshot at all, produce
        // no gap.
        return null;
    }

    /// <summary>True while the honest picture model is still arriving.</summary>
    public static bool RenderModelStillArriving(RenderModelArrival? arrival)
        => arrival is { IsHere: false };

    /// <summary>
    /// Passage-specific wait line (shared with Scenes CTA) that names the live
    /// transfer at read time — not a frozen point-in-time notice.
    /// </summary>
    public static string? PassageReminder(RenderModelArrival? arrival)
    {
        if (arrival is not { IsHere: false } a)
            return null;
        // A positive RemainingBytes is passed to PassageArrivingWithFigure so the line names what
        // is still to come; any other value falls back to the generic sentence.
        return a.RemainingBytes is > 0 and var remaining
            ? "The render model is not on this machine yet. " + RenderSetupCopy.PassageArrivingWithFigure(remaining)
            : "The render model is not on this machine yet. Training continues, and the picture model can download in the background while it runs.";
    }

    /// <summary>
    /// Same <see cref="RenderSetupGap"/> behind the Settings CTA only — the
    /// card headline stays governed by the passage copy.
    /// </summary>
    public static NamedToolsGap? SettingsGapFor(RenderSetupGap gap, string? fallbackDetail = null)
    {
        // A gap that does not offer Settings returns null before any reason is parsed.
        if (!gap.OffersSettings)
            return null;

        // The gap's own detail is tried first; fallbackDetail is parsed only when the detail
        // yields no gap, and null comes back if neither does.
        var inferred = NamedToolsGapClassifier.Classify(gap.Detail)
                       ?? NamedToolsGapClassifier.Classify(fallbackDetail);
        if (inferred is not { } settingsGap)
            return null;

        // Only UnseenModel is rewritten: the inferred gap keeps its other fields but gets the
        // passage's unseen headline, the scoped repair note and label, and ModelOnDisk set; every
        // other kind passes through unchanged.
        return gap.Kind switch
        {
            RenderSetupKind.UnseenModel => settingsGap with
            {
                Summary = NamedToolsGapClassifier.ScopedGapSummaryPrefix
                          + RenderSetupCopy.PassageUnseenModelHeadline + ".",
                ScopedRepairNote = NamedToolsGapClassifier.ScopedRepairNote,
                ScopedRepairLabel = NamedToolsGapClassifier.ScopedRepairLabel,
                ModelOnDisk = true,
            },
            _ => settingsGap,
        };
    }

    /// <summary>
    /// Missing picture-model files on disk (or <c>dit-turbo-bf16</c> on disk
    /// but unseen by the manifest). Kept in sync with
    /// <c>python/train/backend.py</c> <c>_model_artifact_missing</c> /
    /// <c>_first_render_setup_failure</c> phrasing.
    /// </summary>
    private static bool IsMissingModel(string? workerReason)
    {
        // Blank reasons never count as a missing model, which also keeps the Contains calls below
        // off null.
        if (string.IsNullOrWhiteSpace(workerReason))
            return false;

        // Any one case-insensitive phrase suffices; for example a reason containing
        // "FileNotFoundError" matches "FileNotFound".
        return workerReason.Contains("Turbo DiT", StringComparison.OrdinalIgnoreCase)
               || workerReason.Contains("DitPath", StringComparison.OrdinalIgnoreCase)
               || workerReason.Contains("VaePath", StringComparison.OrdinalIgnoreCase)
               || workerReason.Contains("TextEncoderPath", StringComparison.OrdinalIgnoreCase)
               || workerReason.Contains("render model", StringComparison.OrdinalIgnoreCase)
               || workerReason.Contains("picture model", StringComparison.OrdinalIgnoreCase)
               || workerReason.Contains("not on this machine", StringComparison.OrdinalIgnoreCase)
               || workerReason.Contains("not configured on this machine", StringComparison.OrdinalIgnoreCase)
               || workerReason.Contains("missing file", StringComparison.OrdinalIgnoreCase)
               || workerReason.Contains("model weights", StringComparison.OrdinalIgnoreCase)
               || workerReason.Contains("FileNotFound", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Package missing, runtime not provisioned, interpreter missing,
    /// recipe/pins drift — not a missing model file.
    /// </summary>
    private static bool IsBrokenRuntime(string? workerReason)
    {
        if (string.IsNullOrWhiteSpace(workerReason))
            return false;

        // Missing-model and stamp-only drift reasons are excluded first, so broad phrases below
        // such as "manifest" and "digest" cannot claim them.
        if (IsMissingModel(workerReason))
            return false;

        if (IsStampOnlyDigestDrift(workerReason))
            return false;

        // The exact fallback sentence from OwnerSafeDetail matches by ordinal equality; the
        // substrings are broad, so a digest line that also names "Package '" counts as a broken
        // runtime.
        return string.Equals(workerReason,
                   "The render tools on this machine are incomplete. Repair the runtime in Settings, then make the scene again.",
                   StringComparison.Ordinal)
               || workerReason.Contains("Repair the runtime in Settings", StringComparison.OrdinalIgnoreCase)
               || workerReason.Contains("render tools", StringComparison.OrdinalIgnoreCase)
               || workerReason.Contains("manifest", StringComparison.OrdinalIgnoreCase)
               || workerReason.Contains("package", StringComparison.OrdinalIgnoreCase)
               || workerReason.Contains("not provisioned", StringComparison.OrdinalIgnoreCase)
               || workerReason.Contains("interpreter python", StringComparison.OrdinalIgnoreCase)
               || workerReason.Contains("digest", StringComparison.OrdinalIgnoreCase)
               || workerReason.Contains("pins", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// C1/C2: <c>Recorded manifest digest …</c> while every package row stayed
    /// <c>provisioned</c> (no <c>Package '…'</c> mismatch) and the
    /// interpreter verified. Pure classifier input — no provisioning.
    /// </summary>
    private static bool IsStampOnlyDigestDrift(string? workerReason)
        => !string.IsNullOrWhiteSpace(workerReason)
           && workerReason.Contains("Recorded manifest digest", StringComparison.Ordinal)
           && !workerReason.Contains("Package '", StringComparison.Ordinal)
           && !workerReason.Contains("interpreter python", StringComparison.OrdinalIgnoreCase)
           && !workerReason.Contains("not provisioned", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Digest-only diagnostic lines are useful for Settings/proof but must not
    /// be the owner's remedy reason on the scenes panel or passage titlebar.
    /// </summary>
    private static string? OwnerSafeDetail(string? workerReason)
    {
        // Reasons without the digest phrase, including null and blank ones, are returned
        // unchanged.
        if (string.IsNullOrWhiteSpace(workerReason)
            || !workerReason.Contains("Recorded manifest digest", StringComparison.Ordinal))
            return workerReason;

        // Strip only digest-drift lines; keep a genuine mixed reason if any
        // other line still names a real gap.
        var lines = workerReason.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries
                                                             | StringSplitOptions.TrimEntries);
        // Splitting on both '\r' and '\n' with empty entries removed means CRLF text yields no
        // blank lines; each kept line is already trimmed.
        var kept = new List<string>(lines.Length);
        foreach (var line in lines)
        {
            // The digest test is case-sensitive, so only lines with the exact phrase are dropped.
            if (!line.Contains("Recorded manifest digest", StringComparison.Ordinal))
                kept.Add(line);
        }

        // Example: "Recorded manifest digest differs" then "Package 'x' missing" leaves only the
        // package line, rejoined with Environment.NewLine; if every line was a digest line the
        // generic incomplete-tools sentence is returned instead.
        return kept.Count > 0
            ? string.Join(Environment.NewLine, kept)
            : "The render tools on this machine are incomplete. Repair the runtime in Settings, then make the scene again.";
    }
}
