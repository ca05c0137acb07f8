namespace Calletec.Runtime.Manifest;

/// <summary>
/// The component groupings a manifest entry's owners name.
/// </summary>
public static class RuntimeComponents
{
    /// <summary>Owners that select backend entries, in manifest order.</summary>
    public static IReadOnlyList<RuntimeComponent> ForOwners { get; } =
        [RuntimeComponent.Backend, RuntimeComponent.Training, RuntimeComponent.Inference];
}
