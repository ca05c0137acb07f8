/*
 * Plans a training run: steps per epoch from the included photographs and repeats, the total
 * after the optional step cap, the blocks to swap so the run fits the card's free memory, the
 * memory it will then hold and the minutes it should take. Warnings say what the plan could not
 * settle.
 */
using System.Globalization;

namespace Calletec.Core.Training;

/// <summary>One planned training run.</summary>
public sealed record TrainingPlan(
    int IncludedImages,
    int NumRepeats,
    int Epochs,
    int StepsPerEpoch,
    int TotalSteps,
    int BlocksToSwap,
    int EstVramMb,
    int EstMinutes,
    IReadOnlyList<string> Warnings);

/// <summary>Plans training runs.</summary>
public static class TrainingPlanner
{
    /// <summary>
    /// Plans a run of <paramref name="settings"/> over <paramref name="includedImages"/>
    /// photographs. Unknown free memory plans for the profile's comfortable card.
    /// </summary>
    public static TrainingPlan Plan(
        IBaseModelProfile profile,
        int includedImages,
        TrainingSettings settings,
        int? freeVramMb,
        TrainingGpuContext? gpuContext = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(settings);

        var images = Math.Max(0, includedImages);
        var repeats = Math.Max(1, settings.NumRepeats);
        var epochs = Math.Max(1, settings.MaxTrainEpochs);
        var stepsPerEpoch = images * repeats;
        var totalSteps = settings.CapSteps(stepsPerEpoch * epochs);

        var available = freeVramMb ?? profile.Vram.ComfortVramMb;
        var blocks = HardwareMath.RecommendedBlockSwap(profile, settings.Resolution, available);
        var estVramMb = HardwareMath.EstimatedVramMb(profile, settings.Resolution, blocks);
        var minutes = (int)Math.Ceiling(totalSteps * HardwareMath.SecondsPerStep(blocks) / 60.0);

        var warnings = new List<string>();
        if (images == 0)
            warnings.Add("No photographs are included, so there is nothing to train on.");
        if (freeVramMb is null)
            warnings.Add("The card's free memory is not known; the plan assumes a card that trains comfortably.");
        else if (estVramMb + HardwareMath.HeadroomMb > freeVramMb)
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"Even with {blocks} blocks swapped, training needs about {estVramMb} MB and the card has {freeVramMb} MB free."));
        if (freeVramMb is { } free && gpuContext is not null)
            warnings.AddRange(TrainingVramAdvice.Advise(profile, images, settings, free, gpuContext));

        return new TrainingPlan(images, repeats, epochs, stepsPerEpoch, totalSteps, blocks, estVramMb, minutes, warnings);
    }
}
