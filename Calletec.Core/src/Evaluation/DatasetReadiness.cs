/*
 * The set-level reading of a dataset: how many photographs of each framing it holds, the targets
 * it is read against, the score and the issues that block training. ReadinessTargets holds the
 * wanted bands per framing ([min, max]) and for the whole set.
 */
namespace Calletec.Core.Evaluation;

/// <summary>How many included photographs fall in each framing.</summary>
public sealed record CompositionCounts
{
    public int Closeup { get; init; }

    public int Medium { get; init; }

    public int Full { get; init; }

    public int Unknown { get; init; }
}

/// <summary>The wanted number of photographs, per framing as a [min, max] band and in total.</summary>
public sealed record ReadinessTargets
{
    /// <summary>The targets every new set is read against.</summary>
    public static ReadinessTargets Default { get; } = new();

    public IReadOnlyList<int> Closeup { get; init; } = [8, 12];

    public IReadOnlyList<int> Medium { get; init; } = [6, 10];

    public IReadOnlyList<int> Full { get; init; } = [3, 6];

    public int TotalMin { get; init; } = 20;

    public int TotalMax { get; init; } = 30;
}

/// <summary>A dataset's readiness to train.</summary>
public sealed record DatasetReadiness
{
    public CompositionCounts CompositionCounts { get; init; } = new();

    public ReadinessTargets Targets { get; init; } = ReadinessTargets.Default;

    public int AcceptedCount { get; init; }

    public int OverallScore { get; init; }

    public int PhashDiversity { get; init; }

    public IReadOnlyList<string> BlockingIssues { get; init; } = [];

    public IReadOnlyList<string> Warnings { get; init; } = [];

    public bool ReadyToTrain { get; init; }

    public int LookCount { get; init; }
}
