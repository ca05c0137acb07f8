/*
 * One line of a sitting's plan journal (header, scene, outcome, heartbeat, finish), and the craft
 * tuple a scene was drawn with: one term per axis.
 */
namespace Calletec.Core.Rendering.Sittings;

/// <summary>One axis of a craft tuple and the term drawn for it.</summary>
public sealed record CraftTupleAxis(string Axis, string Term);

/// <summary>The terms a scene was drawn with, one per axis.</summary>
public sealed record CraftTuple(IReadOnlyList<CraftTupleAxis> Axes);

/// <summary>One line of a sitting's plan journal; which fields are set depends on <see cref="Kind"/>.</summary>
public sealed record SittingPlanRecord
{
    public SittingRecordKind Kind { get; init; }

    public string? SittingId { get; init; }

    public string? Name { get; init; }

    public DateTimeOffset? CreatedUtc { get; init; }

    public string? LikenessVersion { get; init; }

    public string? CheckpointPath { get; init; }

    public string? OutputDirectory { get; init; }

    public int? SceneCount { get; init; }

    public string? VocabularyVersion { get; init; }

    public long? ScheduleSeed { get; init; }

    public IReadOnlyList<string>? Shapes { get; init; }

    public IReadOnlyList<string>? Sizes { get; init; }

    public SittingDirectionMode? DirectionMode { get; init; }

    public string? DirectionText { get; init; }

    public int? Steps { get; init; }

    public double? Mu { get; init; }

    public double? GuidanceScale { get; init; }

    public bool? Fp8Scaled { get; init; }

    public string? NegativePrompt { get; init; }

    public int? Index { get; init; }

    public string? Prompt { get; init; }

    public CraftTuple? Axes { get; init; }

    public string? Shape { get; init; }

    public string? Size { get; init; }

    public int? Width { get; init; }

    public int? Height { get; init; }

    public long? Seed { get; init; }

    public int? NumImages { get; init; }

    public double? LoraMultiplier { get; init; }

    public string? Negative { get; init; }

    public SceneOutcomeState? State { get; init; }

    public string? OutputPath { get; init; }

    public long? DrawnSeed { get; init; }

    public DateTimeOffset? StartedUtc { get; init; }

    public DateTimeOffset? CompletedUtc { get; init; }

    public string? FailureText { get; init; }

    public SittingFrameVerdict? FrameVerdict { get; init; }

    public int? Redraws { get; init; }

    public SceneDuplicateFace? DuplicateFace { get; init; }

    public DateTimeOffset? HeartbeatUtc { get; init; }

    public SittingStopReason? StopReason { get; init; }
}
