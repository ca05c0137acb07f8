/*
 * What a base model asks of the machine it trains on: the model files it needs, by role, and how
 * its memory grows and shrinks with the training resolution and the number of transformer blocks
 * swapped out to host memory. HardwareMath reads these figures.
 */
namespace Calletec.Core.Training;

/// <summary>A base model a likeness trains and renders on.</summary>
public interface IBaseModelProfile
{
    /// <summary>The key recipes and project documents name this model by.</summary>
    string Key { get; }

    /// <summary>The model's name as shown.</summary>
    string DisplayName { get; }

    /// <summary>The model's memory figures.</summary>
    BaseModelVram Vram { get; }

    /// <summary>The model files training needs, in the order they are staged.</summary>
    IReadOnlyList<BaseModelArtifactRole> RequiredArtifacts { get; }
}

/// <summary>One model file a profile names, by role.</summary>
public sealed record BaseModelArtifactRole(string Role, string Description, bool Required = true);

/// <summary>
/// The memory a base model trains in. At <see cref="BaselineResolution"/> with no block swapped the
/// card holds <see cref="ZeroSwapVramMb"/>; each swapped block frees <see cref="PerBlockMb"/>, and
/// at most <see cref="MaxSwapBlocks"/> of the <see cref="MainBlocks"/> may be swapped.
/// </summary>
public sealed record BaseModelVram
{
    public int BaselineResolution { get; init; } = 1024;

    public int MainBlocks { get; init; }

    public int MaxSwapBlocks { get; init; }

    public int ZeroSwapVramMb { get; init; }

    public int PerBlockMb { get; init; }

    /// <summary>Extra memory for activations when the edge doubles from the baseline.</summary>
    public int ActivationMbAtBaseline { get; init; }

    /// <summary>The card size training is comfortable at.</summary>
    public int ComfortVramMb { get; init; }

}

/// <summary>What a card reports of its memory while training is planned.</summary>
public sealed record TrainingGpuContext
{
    public int TotalMb { get; init; }

    public int UsedMb { get; init; }

    public int CudaGpuCount { get; init; }

    public bool DrivesADisplay { get; init; }

    public bool HasIntegratedDisplayAdapter { get; init; }
}

/// <summary>The memory other programs hold on a card.</summary>
public static class GpuHeldMb
{
    /// <summary>What is used on the card, never below zero nor above the card.</summary>
    public static int FromUsed(int totalMb, int usedMb) => Math.Clamp(usedMb, 0, Math.Max(0, totalMb));
}

/// <summary>What the model store holds of one of a profile's files.</summary>
/// <param name="ByteGated">Whether the file is only whole above a known size (the raw model).</param>
public sealed record ModelArtifactStatus(BaseModelArtifactRole Artifact, bool Present, bool ByteGated, long SizeBytes);
