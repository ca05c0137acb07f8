/*
 * The entitlement contract the submission paths ask before a job or a pro feature runs: a gate
 * that answers with a decision, the policy of which job kinds a licence gates and what a licence
 * must carry for each, and the catalogue of licensed features with their refusal wording.
 * LicenceEntitlementGate (Infrastructure) is the gate the running program resolves;
 * PermissiveEntitlementGate is the default that AddCalletecLicensingEnforcement removes.
 */
using Calletec.Core.Licensing.Features;

namespace Calletec.Core.Licensing;

/// <summary>Whether a job or feature may run, and why not.</summary>
public sealed record EntitlementDecision(bool IsAllowed, EntitlementRefusalReason Reason, string Message)
{
    public static EntitlementDecision Allowed() => new(true, EntitlementRefusalReason.None, string.Empty);

    public static EntitlementDecision Refused(EntitlementRefusalReason reason) => new(false, reason, MessageFor(reason));

    /// <summary>The plain words for a refusal.</summary>
    public static string MessageFor(EntitlementRefusalReason reason) => reason switch
    {
        EntitlementRefusalReason.None => string.Empty,
        EntitlementRefusalReason.NotLicensed => "This needs a Calletec pass, and this computer has none.",
        EntitlementRefusalReason.Expired => "The pass on this computer has ended.",
        EntitlementRefusalReason.NotYetValid => "The pass on this computer has not started yet.",
        EntitlementRefusalReason.WrongMachine => "The pass on this computer was issued to another computer.",
        EntitlementRefusalReason.Unverifiable => "The pass on this computer could not be verified.",
        EntitlementRefusalReason.NotInThisPass => "This pass does not include it.",
        EntitlementRefusalReason.RentedRunNeedsPaidPass => "A run on a rented machine needs a paid pass.",
        EntitlementRefusalReason.PresentedPassUnverifiable => "The pass could not be verified for this run.",
        EntitlementRefusalReason.PresentedPassComplimentary => "A complimentary pass does not cover runs on a rented machine.",
        EntitlementRefusalReason.PresentedPassExpired => "The pass presented for this run has ended.",
        EntitlementRefusalReason.PresentedPassNotYetValid => "The pass presented for this run has not started yet.",
        EntitlementRefusalReason.PlaneAdmissionRefused => "The run was not admitted.",
        _ => "This is not allowed.",
    };
}

/// <summary>Decides whether jobs and features may run.</summary>
public interface IEntitlementGate
{
    /// <summary>Whether jobs free on this machine run without a licence.</summary>
    bool GivesFreeTier { get; }

    EntitlementDecision EvaluateJob(string jobKind);

    EntitlementDecision EvaluateFeature(string featureId);
}

/// <summary>A gate that allows everything: the default until licensing enforcement replaces it.</summary>
public sealed class PermissiveEntitlementGate : IEntitlementGate
{
    public bool GivesFreeTier => false;

    public EntitlementDecision EvaluateJob(string jobKind) => EntitlementDecision.Allowed();

    public EntitlementDecision EvaluateFeature(string featureId) => EntitlementDecision.Allowed();
}

/// <summary>A licensed feature: its id, its name and what a refusal says.</summary>
public sealed record FeatureDescriptor(string Id, string Name, string Refusal);

/// <summary>The features a licence can carry.</summary>
public static class FeatureCatalogue
{
    public static IReadOnlyList<FeatureDescriptor> All { get; } =
    [
        new(FeatureId.RepairAll, "Repair every photograph", "Repairing every photograph at once needs a pass."),
        new(FeatureId.RepairOne, "Repair a photograph", "Repairing a photograph needs a pass."),
        new(FeatureId.CropCloseup, "Close-up crops", "Cropping a close-up copy needs a pass."),
        new(FeatureId.ExpressionReread, "Expression re-read", "Reading expressions again needs a pass."),
        new(FeatureId.TrainingHighFidelity, "High-fidelity training", "High-fidelity training needs a pass."),
        new(FeatureId.TrainingAdvanced, "Advanced training settings", "Advanced training settings need a pass."),
        new(FeatureId.ModelsUpdate, "Model updates", "Updating models needs a pass."),
        new(FeatureId.SceneAdapters, "Scene styles", "Scene styles need a pass."),
        new(FeatureId.SittingsRun, "Sittings", "A sitting needs a pass."),
    ];

    private static readonly FrozenDictionary<string, FeatureDescriptor> ById =
        All.ToFrozenDictionary(d => d.Id, StringComparer.Ordinal);

    public static bool IsCatalogued(string? featureId) => featureId is not null && ById.ContainsKey(featureId);

    public static bool TryGet(string? featureId, out FeatureDescriptor descriptor)
    {
        if (featureId is not null && ById.TryGetValue(featureId, out var found))
        {
            descriptor = found;
            return true;
        }

        descriptor = null!;
        return false;
    }
}

/// <summary>Which job kinds a licence gates, and what it must carry for each.</summary>
public static class EntitlementPolicy
{
    /// <summary>The capability a licence must include for each gated job kind.</summary>
    private static readonly FrozenDictionary<string, string> Capabilities = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["train-pipeline"] = "training",
        ["render"] = "rendering",
        ["sittings-run"] = FeatureId.SittingsRun,
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>Job kinds the own-machine free tier runs without a licence.</summary>
    private static readonly FrozenSet<string> Free = new[] { "train-pipeline", "render" }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>Job kinds that on the own-machine free tier are decided by a feature.</summary>
    private static readonly FrozenDictionary<string, string> Features = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["sittings-run"] = FeatureId.SittingsRun,
    }.ToFrozenDictionary(StringComparer.Ordinal);

    public static bool IsGated(string? jobKind) => jobKind is not null && Capabilities.ContainsKey(jobKind);

    public static bool FreeOnOwnMachine(string? jobKind) => jobKind is not null && Free.Contains(jobKind);

    public static string? FeatureOnOwnMachine(string? jobKind)
        => jobKind is not null && Features.TryGetValue(jobKind, out var feature) ? feature : null;

    /// <summary>Whether a verified licence covers the job kind; an ungated kind needs nothing.</summary>
    public static bool Entitles(LicencePayload payload, string? jobKind)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return jobKind is null || !Capabilities.TryGetValue(jobKind, out var capability)
            || payload.Capabilities.Includes(capability);
    }
}
