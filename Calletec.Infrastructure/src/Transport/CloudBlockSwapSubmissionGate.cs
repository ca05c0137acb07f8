/*
 * Sizes a rented training run to its card and refuses one the card cannot hold. From the card
 * memory written on the request (rentedGpuMemoryMb), the base model and the training resolution,
 * the run's plan inputs are written: the card's memory as the memory free to train in, and the
 * fewest transformer blocks to swap so training fits it. A card below the base model's floor at
 * the most blocks swapped is refused before anything is rented. Kinds other than training, a
 * request with no card memory, or no base-model catalogue pass unchanged.
 */
using System.Globalization;
using Calletec.Core.Training;
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Transport;

public static class CloudBlockSwapSubmissionGate
{
    public const string BlocksToSwapKey = "blocksToSwap";
    public const string FreeVramMbKey = "freeVramMb";

    public static JobRequest WithPlanInputs(JobRequest request, Func<string, IBaseModelProfile>? resolveProfile)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!TryPlan(request, resolveProfile, out var profile, out var memoryMb, out var resolution))
            return request;

        var parameters = new Dictionary<string, string>(request.Parameters, StringComparer.Ordinal)
        {
            [FreeVramMbKey] = memoryMb.ToString(CultureInfo.InvariantCulture),
        };
        if (!parameters.ContainsKey(BlocksToSwapKey))
            parameters[BlocksToSwapKey] = HardwareMath.RecommendedBlockSwap(profile, resolution, memoryMb).ToString(CultureInfo.InvariantCulture);
        return request with { Parameters = parameters };
    }

    public static void EnsureAllowed(JobRequest request, Func<string, IBaseModelProfile>? resolveProfile)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!TryPlan(request, resolveProfile, out var profile, out var memoryMb, out _))
            return;

        var floor = HardwareMath.MinTotalVramMb(profile);
        if (memoryMb < floor)
        {
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
                $"The chosen card holds {memoryMb} MB; training {profile.DisplayName} needs at least {floor} MB even with every block it may swap swapped out. Choose a larger card."));
        }
    }

    private static bool TryPlan(
        JobRequest request,
        Func<string, IBaseModelProfile>? resolveProfile,
        out IBaseModelProfile profile,
        out int memoryMb,
        out int resolution)
    {
        profile = null!;
        memoryMb = 0;
        resolution = 0;
        if (resolveProfile is null
            || !string.Equals(request.Kind, "train-pipeline", StringComparison.Ordinal)
            || !int.TryParse(request.Parameters.GetValueOrDefault(TrainingSubmissionParameters.RentedGpuMemoryMb), NumberStyles.None, CultureInfo.InvariantCulture, out memoryMb)
            || memoryMb <= 0)
        {
            return false;
        }

        profile = resolveProfile(request.Parameters.GetValueOrDefault(TrainingSubmissionParameters.BaseModelKey) ?? string.Empty);
        resolution = int.TryParse(request.Parameters.GetValueOrDefault(TrainingSubmissionParameters.TrainingResolution), NumberStyles.None, CultureInfo.InvariantCulture, out var asked) && asked > 0
            ? asked
            : profile.Vram.BaselineResolution;
        return true;
    }
}
