/*
 * What the trainer has reported of a run so far: the phase, the step and epoch, the loss history
 * and the versions (checkpoints) saved. The best version is the one saved at the lowest loss.
 */
namespace Calletec.Core.Training;

/// <summary>One loss reading, at a step.</summary>
public sealed record LossSample(int Step, double Loss);

/// <summary>One saved version: its file, the epoch and step it was saved at, and the loss then.</summary>
public sealed record TrainingCheckpoint(string Path, int Epoch, int Step, double? Loss = null);

/// <summary>A training run's progress.</summary>
public sealed record TrainingProgress
{
    public TrainingPhase Phase { get; init; }

    public double Percent { get; init; }

    public int Step { get; init; }

    public int TotalSteps { get; init; }

    public int Epoch { get; init; }

    public int TotalEpochs { get; init; }

    public double? Loss { get; init; }

    public IReadOnlyList<LossSample> LossHistory { get; init; } = [];

    public IReadOnlyList<TrainingCheckpoint> Checkpoints { get; init; } = [];

    public int? EtaSeconds { get; init; }

    public double? SecPerStep { get; init; }

    /// <summary>The indices in <see cref="LossHistory"/> where a new epoch begins (after the first).</summary>
    public IReadOnlyList<int> EpochBoundaryIndices(int stepsPerEpoch)
    {
        if (stepsPerEpoch <= 0) return [];
        var boundaries = new List<int>();
        for (var i = 1; i < LossHistory.Count; i++)
        {
            if ((LossHistory[i].Step - 1) / stepsPerEpoch > (LossHistory[i - 1].Step - 1) / stepsPerEpoch)
                boundaries.Add(i);
        }

        return boundaries;
    }

    /// <summary>The version saved at the lowest loss; the last one when none carries a loss; null before any.</summary>
    public TrainingCheckpoint? RecommendBestCheckpoint()
        => Checkpoints.Where(c => c.Loss is not null).OrderBy(c => c.Loss).ThenByDescending(c => c.Step).FirstOrDefault()
           ?? Checkpoints.LastOrDefault();

    /// <summary>The distinct paths in the order each was first seen.</summary>
    public static IReadOnlyList<string> OrderedPathsFromFirstSeen(IEnumerable<string>? paths)
    {
        if (paths is null) return [];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return [.. paths.Where(p => !string.IsNullOrEmpty(p) && seen.Add(p))];
    }
}
