/*
 * Turns a runtime setup error line into a recognised gap with a narrow repair, or into null when
 * the wording is unknown. Classify first cuts a fixed trailing sentence. It then tests the text
 * against ordered phrase checks: missing model, stale stamp, package at the wrong pin, missing
 * package, and finally a broad incomplete-tools match. Each non-model gap is tagged with a tools
 * group inferred from the text once quoted package names are removed, and that group picks the
 * summary, repair note and button label. The gap record then works out whether a scoped fix is
 * offered, whether it is a first install, and what the stop page shows.
 */
using System.Text;
using DradeDor.Onboarding.Acquisition;
using Calletec.Runtime.Manifest;

namespace DradeDor.Sections.Settings;

/// <summary>
/// A recognised gap in the runtime tools or models, with the scoped
/// repair the card can offer for it.
/// </summary>
/// <remarks>
/// Kinds:
/// <list type="bullet">
/// <item><term>PackagePinMismatch</term><description>Installed but wrong version.</description></item>
/// <item><term>MissingPackage</term><description>A pinned package is not installed.</description></item>
/// <item><term>StampOnlyDigestDrift</term><description>Packages are right; only the recorded stamp is stale.</description></item>
/// <item><term>MissingModel</term><description>A named model artifact is absent.</description></item>
/// <item><term>IncompleteTools</term><description>Wrong digest, missing hub, or manifest problem without a clearer classification.</description></item>
/// </list>
/// </remarks>
public readonly record struct NamedToolsGap(
    NamedToolsGapKind Kind,
    RuntimeComponent Component,
    string? ModelArtifactId,
    string Summary,
    string ScopedRepairNote,
    string ScopedRepairLabel)
{
    /// <summary>
    /// No gap built in this file sets it, so it stays false unless a caller sets it with an init
    /// expression.
    /// </summary>
    public bool ModelOnDisk { get; init; }

    /// <summary>True for the first install of a tools group.</summary>
    /// <remarks>
    /// An incomplete-tools gap whose repair label starts with "Install the ".
    /// </remarks>
    public bool IsFirstInstall =>
        Kind == NamedToolsGapKind.IncompleteTools
        && ScopedRepairLabel.StartsWith("Install the ", StringComparison.Ordinal);

    /// <summary>True when the gap names a scoped repair the row can offer.</summary>
    public bool OffersScopedFix => Kind switch
    {
        NamedToolsGapKind.PackagePinMismatch => true,
        NamedToolsGapKind.MissingPackage => true,
        NamedToolsGapKind.StampOnlyDigestDrift => true,
        NamedToolsGapKind.MissingModel => ModelArtifactId is not null,
        NamedToolsGapKind.IncompleteTools => true,
        _ => false,
    };

    /// <summary>
    /// The label of the repair button the stop page shows after a failed
    /// bring-up, so it reads as "do this", not "did this".
    /// </summary>
    public string StopPageRepairLabel
    {
        get
        {
            // Only a missing model with a known artifact id gets the fetch label; without an id it
            // falls to the component label, which for model gaps is always render.
            if (Kind == NamedToolsGapKind.MissingModel && ModelArtifactId is not null)
            {
                return "Fetch what is missing";
            }

            // Any component other than Photo or Train, Render included, reads as the render tools.
            return Component switch
            {
                RuntimeComponent.Backend => "Repair the photograph tools",
                RuntimeComponent.Training => "Repair the training tools",
                _ => "Repair the render tools",
            };
        }
    }

    /// <summary>
    /// The size the photograph tools' not-installed copy names.
    /// </summary>
    public static string PhotographToolsInstallSize { get; } =
        PhotographToolsSize.About;

    /// <summary>
    /// Its label starts with Install the, so IsFirstInstall is true for it, and its IncompleteTools
    /// kind makes OffersScopedFix true even with no artifact id.
    /// </summary>
    public static NamedToolsGap PhotographToolsNotInstalled { get; } =
        new(
            NamedToolsGapKind.IncompleteTools,
            RuntimeComponent.Backend,
            null,
            "The photograph tools are not installed yet.",
            "About " + PhotographToolsInstallSize
                + ". Calletec will install the photograph tools. Your models on disk will not be downloaded again.",
            "Install the photograph tools");

    /// <summary>
    /// The size sums the Train and Render groups because the note promises to install both.
    /// </summary>
    public static NamedToolsGap TrainingToolsNotInstalled { get; } =
        new(
            NamedToolsGapKind.IncompleteTools,
            RuntimeComponent.Training,
            null,
            "The training tools are not on this computer yet.",
            "About " + ByteSize.About(RuntimeComponentsHere.BytesFor([
                RuntimeComponent.Training,
                RuntimeComponent.Inference,
            ])) + ". Calletec will install the training and render tools so this computer can train. Your models on disk will not be downloaded again.",
            "Install the training tools");
}

/// <summary>A closed set so tests, the row, and the stop page never drift apart.</summary>
public enum NamedToolsGapKind
{
    PackagePinMismatch,
    MissingPackage,
    StampOnlyDigestDrift,
    MissingModel,
    IncompleteTools,
}

/// <summary>
/// Turns a terminal error line into a <see cref="NamedToolsGap"/> only when
/// the text is a recognised named gap.
/// </summary>
public static class NamedToolsGapClassifier
{
    /// <summary>
    /// Matched ordinally at the very end of the raw line before trimming, so the line must end
    /// exactly with this sentence for it to be cut.
    /// </summary>
    const string NothingChangedSuffix = " Nothing has been changed.";

    /// <summary>
    /// Opens the summary of a gap whose model is on disk but unseen by the render tools, where
    /// the scoped repair re-finds it rather than fetching it.
    /// </summary>
    public const string ScopedGapSummaryPrefix = "The render tools need a repair. ";

    /// <summary>The repair note for a model on disk that the render tools could not find.</summary>
    public const string ScopedRepairNote =
        "Calletec will repair the render tools so they find the model already on this machine. Your models on disk will not be downloaded again.";

    /// <summary>The repair button's label for a model on disk that the render tools could not find.</summary>
    public const string ScopedRepairLabel = "Repair the render tools";

    /// <summary>
    /// Classify a terminal line. Returns null for unknown wording — callers
    /// must show the line unchanged and offer only a scope-free retry.
    /// </summary>
    public static NamedToolsGap? Classify(string? terminalError)
    {
        // A null, empty or whitespace-only line counts as unknown wording.
        if (string.IsNullOrWhiteSpace(terminalError))
        {
            return null;
        }

        var reason = terminalError;
        if (reason.EndsWith(NothingChangedSuffix, StringComparison.Ordinal))
        {
            // For example, Package 'x' is not installed. Nothing has been changed. leaves Package
            // 'x' is not installed. for matching.
            reason = reason[..^NothingChangedSuffix.Length];
        }

        reason = reason.Trim();
        // A line that was only the suffix trims to empty and is treated as unknown.
        if (reason.Length == 0)
        {
            return null;
        }

        // Model checks run before all the others, so a line naming both a model and the manifest
        // becomes a missing-model gap and never an incomplete-tools one.
        if (TryClassifyMissingModel(reason, out var modelGap))
        {
            return modelGap;
        }

        // Computed once and shared by every later kind, while missing-model gaps ignore it and
        // always use Render.
        var component = InferComponent(reason);

        // Stamp drift is tried before the package checks, and its own test already refuses lines
        // that quote a package.
        if (IsStampOnlyDigestDrift(reason))
        {
            return new NamedToolsGap(
                NamedToolsGapKind.StampOnlyDigestDrift,
                component,
                null,
                SummaryFor(component, "The recorded stamp for the {0} is out of date."),
                "Calletec will update the recorded stamp for the " + DescribeTools(component) + ". Nothing will be reinstalled, and your models on disk will not be downloaded again.",
                ScopedLabelFor(component));
        }

        // A mismatch needs both the pins phrase and a non-empty quoted name, and it is tested
        // before the missing-package check, so a line with both phrases becomes a mismatch.
        if (TryExtractPackagePinMismatch(reason, out var package))
        {
            return new NamedToolsGap(
                NamedToolsGapKind.PackagePinMismatch,
                component,
                null,
                SummaryFor(component, "The {0} have a package at the wrong pinned version."),
                "Calletec will reinstall the " + DescribeTools(component) + " to match the pinned versions. Your models on disk will not be downloaded again.",
                ScopedLabelFor(component));
        }

        if (ContainsMissingPackage(reason))
        {
            return new NamedToolsGap(
                NamedToolsGapKind.MissingPackage,
                component,
                null,
                SummaryFor(component, "The {0} are missing a package."),
                "Calletec will reinstall the " + DescribeTools(component) + " and put back what is missing. Your models on disk will not be downloaded again.",
                ScopedLabelFor(component));
        }

        // This is the last and broadest check: words such as manifest, digest, pins or render
        // tools catch lines that the narrower checks above passed over.
        if (IsIncompleteTools(reason))
        {
            return new NamedToolsGap(
                NamedToolsGapKind.IncompleteTools,
                component,
                null,
                SummaryFor(component, "The {0} are incomplete."),
                "Calletec will download the " + DescribeTools(component) + " again and reinstall them. Your models on disk will not be downloaded again.",
                ScopedLabelFor(component));
        }

        // No phrase matched, so the caller gets null and must offer only a scope-free retry.
        return null;
    }

    static bool TryClassifyMissingModel(string reason, out NamedToolsGap gap)
    {
        // The out value is set to default first so that it is defined on the false path.
        gap = default;
        if (!IsMissingModel(reason))
        {
            return false;
        }

        // The id may be null when the line says a model is missing but names none, and
        // OffersScopedFix is then false.
        var id = InferMissingModelArtifactId(reason);
        gap = new NamedToolsGap(
            NamedToolsGapKind.MissingModel,
            RuntimeComponent.Inference,
            id,
            "A model Calletec needs is not on this machine yet.",
            "Calletec will fetch the missing model. Other models that are already Ready will not be downloaded again.",
            "Fetch what is missing");
        return true;
    }

    /// <summary>
    /// Decides which named group the row may retry without widening the
    /// request. Quoted package names are ignored, so a package's name cannot
    /// pick the group. The render tools are the fallback, not a claim.
    /// </summary>
    static RuntimeComponent InferComponent(string reason)
    {
        // Removing quoted names first keeps a line like Package 'accelerate' is not installed for
        // the render tools out of the training group.
        reason = WithoutQuotedPackageNames(reason);

        // Training wins over photograph when a line mentions both, because it is checked first.
        if (reason.Contains("training tools", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("training python", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("trainer directory", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("accelerate", StringComparison.OrdinalIgnoreCase))
        {
            return RuntimeComponent.Training;
        }

        if (reason.Contains("photograph tools", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("photograph pipeline", StringComparison.OrdinalIgnoreCase))
        {
            return RuntimeComponent.Backend;
        }

        return RuntimeComponent.Inference;
    }

    static string WithoutQuotedPackageNames(string reason)
    {
        var remainder = new StringBuilder(reason.Length);
        var position = 0;
        while (true)
        {
            // The search starts at the current position, so each quoted name is removed in turn.
            var start = reason.IndexOf("Package '", position, StringComparison.Ordinal);
            if (start < 0)
            {
                break;
            }

            var nameStart = start + "Package '".Length;
            var nameEnd = reason.IndexOf('\'', nameStart);
            // An unclosed quote stops the scan, and the rest of the line, name included, is kept
            // as it is.
            if (nameEnd < 0)
            {
                break;
            }

            // Copies up to and including the opening quote, then skips the name. Position lands on
            // the closing quote, which the next copy keeps, so Package 'accelerate' is missing
            // becomes Package '' is missing.
            remainder.Append(reason, position, nameStart - position);
            position = nameEnd;
        }

        return remainder.Append(
            reason,
            position,
            reason.Length - position).ToString();
    }

    /// <summary>
    /// The pattern's {0} takes the lower-case tools name, so The {0} are incomplete. reads The
    /// training tools are incomplete. for Train.
    /// </summary>
    static string SummaryFor(RuntimeComponent component, string pattern) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, pattern, DescribeTools(component));

    static string DescribeTools(RuntimeComponent component) => component switch
    {
        RuntimeComponent.Backend => "photograph tools",
        RuntimeComponent.Training => "training tools",
        _ => "render tools",
    };

    static string ScopedLabelFor(RuntimeComponent component) => component switch
    {
        RuntimeComponent.Backend => "Fix the photograph tools",
        RuntimeComponent.Training => "Fix the training tools",
        _ => "Fix the render tools",
    };

    /// <summary>
    /// True when the line speaks of a missing model or weight file.
    /// </summary>
    static bool IsMissingModel(string reason) =>
        reason.Contains("Turbo DiT", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("DitPath", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("VaePath", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("TextEncoderPath", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("render model", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("picture model", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("RAW DiT", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("VAE weights", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("text-encoder weights", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("not on this machine", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("not configured on this machine", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("missing file", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("model weights", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("FileNotFound", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks run in order and the first hit wins, so a line naming both the Turbo DiT and the VAE
    /// gives dit-turbo-bf16. It also matches file-name fragments such as raw.safetensors.
    /// </summary>
    public static string? InferMissingModelArtifactId(string reason)
    {
        // Unlike Classify, this method throws on a null line instead of returning null.
        ArgumentNullException.ThrowIfNull(reason);

        if (reason.Contains("Turbo DiT", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("dit-turbo", StringComparison.OrdinalIgnoreCase))
        {
            return "dit-turbo-bf16";
        }

        if (reason.Contains("RAW DiT", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("raw.safetensors", StringComparison.OrdinalIgnoreCase))
        {
            return "dit-raw";
        }

        // Any mention of VAE in any case, VaePath and VAE weights included, maps to vae.
        if (reason.Contains("VAE", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("vae", StringComparison.OrdinalIgnoreCase))
        {
            return "vae";
        }

        if (reason.Contains("text-encoder", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("TextEncoder", StringComparison.OrdinalIgnoreCase))
        {
            return "text-encoder-bf16";
        }

        // Lines that speak only of a missing file, FileNotFound or the picture model are missing
        // models with no known id.
        return null;
    }

    /// <summary>
    /// True only for a recorded-digest line with no quoted package, no interpreter problem and
    /// nothing unprovisioned. Those other lines still contain digest, so they fall through to the
    /// reinstall kinds below. The first phrase is matched case-sensitively.
    /// </summary>
    static bool IsStampOnlyDigestDrift(string reason) =>
        reason.Contains("Recorded manifest digest", StringComparison.Ordinal)
        && !reason.Contains("Package '", StringComparison.Ordinal)
        && !reason.Contains("interpreter python", StringComparison.OrdinalIgnoreCase)
        && !reason.Contains("not provisioned", StringComparison.OrdinalIgnoreCase);

    static bool TryExtractPackagePinMismatch(string reason, out string package)
    {
        package = null!;
        // The phrase is matched case-sensitively with its spaces, so other wording of a version
        // conflict does not count as a mismatch.
        if (!reason.Contains(" but the manifest pins ", StringComparison.Ordinal))
        {
            return false;
        }

        var start = reason.IndexOf("Package '", StringComparison.Ordinal);
        if (start < 0)
        {
            return false;
        }

        start += "Package '".Length;
        var end = reason.IndexOf('\'', start);
        // An empty name, as in Package '', is rejected.
        if (end <= start)
        {
            return false;
        }

        package = reason[start..end];
        return true;
    }

    /// <summary>
    /// Both phrases are case-sensitive and need not be next to each other in the line.
    /// </summary>
    static bool ContainsMissingPackage(string reason) =>
        reason.Contains("Package '", StringComparison.Ordinal)
        && reason.Contains(" is not installed", StringComparison.Ordinal);

    /// <summary>
    /// Matching is loose: the word pins alone, in any case, is enough, so a version line without
    /// the exact mismatch phrase still becomes an incomplete-tools gap.
    /// </summary>
    static bool IsIncompleteTools(string reason) =>
        string.Equals(reason, "The render tools on this machine are incomplete. Repair the runtime in Settings, then make the scene again.", StringComparison.Ordinal)
        || reason.Contains("Repair the runtime in Settings", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("render tools", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("manifest", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("not provisioned", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("interpreter python", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("digest", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("pins", StringComparison.OrdinalIgnoreCase);
}
