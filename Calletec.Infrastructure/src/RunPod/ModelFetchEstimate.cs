/*
 * How long a rented card spends fetching a model's weights before it can work: the bytes of the
 * model files a use needs (and, for a render, the likeness), at the throughput a rented card is
 * taken to pull them at.
 */
using Calletec.Infrastructure.Models;

namespace Calletec.Infrastructure.RunPod;

public static class ModelFetchEstimate
{
    /// <summary>The throughput a rented card is taken to fetch at, in bytes a second.</summary>
    public const long AssumedBytesPerSecond = 100_000_000;

    /// <summary>The fetch a training run puts on the card: the registry's required trainer files.</summary>
    public static RentedModelFetch ForTraining(ModelRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        return At(Bytes(registry, inference: false));
    }

    /// <summary>The fetch a render puts on the card: the inference files and the likeness.</summary>
    public static RentedModelFetch ForRendering(ModelRegistry registry, long likenessBytes)
    {
        ArgumentNullException.ThrowIfNull(registry);
        return At(Bytes(registry, inference: true) + Math.Max(0L, likenessBytes));
    }

    private static long Bytes(ModelRegistry registry, bool inference)
    {
        long total = 0;
        foreach (var artifact in registry.Artifacts)
        {
            var inferenceFile = string.Equals(artifact.Component, "inference", StringComparison.Ordinal);
            if (artifact.Required && inferenceFile == inference && artifact.ExpectedLength > 0)
                total += artifact.ExpectedLength;
        }

        return total;
    }

    private static RentedModelFetch At(long bytes) =>
        new(bytes, TimeSpan.FromSeconds((double)bytes / AssumedBytesPerSecond), AssumedBytesPerSecond);
}
