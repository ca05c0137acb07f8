/*
 * Sums the pinned ExpectedLength of registry artifacts into disk-space totals: all artifacts, the
 * profile's required training roles, and what a render needs. Every sum goes through LengthOf, so
 * an artifact without a positive pinned length throws instead of counting as zero, and a partial
 * total is never returned.
 */
using Calletec.Core.Training;

namespace Calletec.Infrastructure.Models;

/// <summary>Byte totals over a model registry, for the storage accounting.</summary>
public static class ModelRegistryTotals
{
    /// <summary>
    /// Every artifact in the registry, by its pinned length.
    /// </summary>
    public static long AllArtifactBytes(this IModelRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);

        long total = 0;
        foreach (var artifact in registry.Artifacts)
        {
            total += LengthOf(artifact, registry.Profile);
        }

        return total;
    }

    /// <summary>
    /// The required artifacts a training job needs staged before it can start, by their pinned lengths.
    /// </summary>
    /// <remarks>
    /// Only the profile's required roles are counted. A required role with no facts in the registry throws.
    /// </remarks>
    public static long TrainingArtifactBytes(this IModelRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);

        long total = 0;
        foreach (var role in registry.Profile.RequiredArtifacts)
        {
            // Required here is the profile's own flag, the same value that ModelRegistry.For
            // stamps onto the descriptor.
            if (!role.Required)
            {
                continue;
            }

            // The role name is used as the artifact id. This holds for registries built by
            // ModelRegistry.For, where staging keys equal ids.
            if (!registry.TryGet(role.Role, out var artifact))
            {
                throw new InvalidOperationException(
                    $"The '{registry.Profile.Key}' profile declares the required role '{role.Role}' and the model "
                    + "registry records no facts for it, so the bytes a training job stages cannot be summed.");
            }

            total += LengthOf(artifact, registry.Profile);
        }

        return total;
    }

    /// <summary>
    /// The artifacts a rendering job needs staged before it can start: every required inference-component artifact,
    /// plus the VAE and the text encoder.
    /// </summary>
    public static long RenderingArtifactBytes(this IModelRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);

        long total = 0;
        foreach (var artifact in registry.Artifacts)
        {
            // vae and text-encoder-bf16 have Component training, so this loop skips them and the
            // second loop adds each of them once. For a krea2 registry whose profile declares both
            // roles: 26,283,332,608 + 253,806,246 + 8,875,719,384 = 35,412,858,238 bytes.
            if (!artifact.Required || !string.Equals(artifact.Component, "inference", StringComparison.Ordinal))
            {
                continue;
            }

            total += LengthOf(artifact, registry.Profile);
        }

        // These two names are fixed here, so a registry that lacks either one throws.
        foreach (var roleName in new[] { "vae", "text-encoder-bf16" })
        {
            if (!registry.TryGet(roleName, out var role))
            {
                throw new InvalidOperationException(
                    $"A render on the '{registry.Profile.Key}' profile needs the role '{roleName}' and the model "
                    + "registry records no facts for it, so the bytes a render stages cannot be summed.");
            }

            total += LengthOf(role, registry.Profile);
        }

        return total;
    }

    private static long LengthOf(ModelArtifactDescriptor artifact, IBaseModelProfile profile)
    {
        // A null, zero or negative length falls through to the throw. For example, ExpectedLength
        // 0 throws instead of adding nothing.
        if (artifact.ExpectedLength is { } expected and > 0)
        {
            return expected;
        }

        throw new InvalidOperationException(
            $"The model registry for '{profile.Key}' records no expected length for '{artifact.Id}' "
            + $"({artifact.FileName}), so the bytes it takes on disk cannot be summed.");
    }
}
