/*
 * Enums for sittings: how a chunk's child ended and what went wrong, the craft rules that shape a
 * scene, and faults in a scene brief. They also cover duplicate-face handling, scene outcomes,
 * direction modes, frame verdicts, liveness, the records a sitting writes, and why it stopped.
 */
namespace Calletec.Core.Rendering.Sittings;

public enum ChunkChildOutcome
{
    Succeeded,
    Failed,
    TimedOut,
    Cancelled,
}

/// <summary>
/// None is the zero value. The other members record either how the child ended (stopped, timed out
/// or cancelled) or a mismatch between its saves and the briefs, seeds or filenames.
/// </summary>
public enum ChunkFaultKind
{
    None,
    ChildStopped,
    ChildTimedOut,
    ChildCancelled,
    FewerSavesThanBriefs,
    MoreSavesThanBriefs,
    SeedMismatch,
    UnreadableFilename,
}

public enum CraftActivityExpectation
{
    Required,
    Allowed,
    Forbidden,
}

public enum CraftAvailabilityState
{
    Available,
    Unavailable,
    Unjudged,
    NoClause,
}

public enum CraftBoundaryState
{
    Any,
    These,
    Pinned,
}

public enum CraftCalibrationRefusalKind
{
    NoClause,
    Screened,
}

public enum CraftCompatibilityScope
{
    Tuple,
    Sitting,
    Advisory,
}

public enum CraftCompatibilityVerdict
{
    Forbid,
    Flag,
    Free,
}

public enum CraftExposureGate
{
    Open,
    AwaitingSyntheticMarkWriter,
}

public enum CraftGroupTagKind
{
    Exclusion,
    Direction,
}

/// <summary>
/// Five rungs in declared order, from owner exclusions to identity caps, numbered in that same
/// order.
/// </summary>
public enum CraftLadderRung
{
    OwnerExclusions,
    OwnerBoundaries,
    CompatibilityForbid,
    RegisterRequires,
    IdentityCaps,
}

public enum CraftOperandKind
{
    Term,
    Group,
    Range,
    WholeAxis,
    AxisGroup,
}

public enum CraftPlaceClimate
{
    Frozen,
    PolarTundra,
    ColdMaritime,
    ColdContinental,
    TemperateOceanic,
    Mediterranean,
    SubtropicalHumid,
    Tropical,
    TropicalMonsoon,
    ColdArid,
    HotArid,
    /// <summary>
    /// LatitudeUnfixed is the last member, so default(CraftPlaceClimate) is Frozen.
    /// </summary>
    LatitudeUnfixed,
}

public enum CraftPromptRefusalKind
{
    TokenBudget,
    ContentFilter,
    LineFormat,
    ExcludedTerm,
}

public enum CraftSceneFacet
{
    Shape,
    Size,
    LoraMultiplier,
    FirstFrame,
}

public enum CraftStratumKind
{
    GroupTag,
    Term,
}

/// <summary>
/// The faults a scene brief can have, covering the prompt and negative prompt, shape, size, frame,
/// seed, image count, LoRA multiplier and the content filter.
/// </summary>
public enum SceneBriefFaultKind
{
    PromptEmpty,
    PromptStartsWithOption,
    PromptStartsWithComment,
    PromptContainsOptionSeparator,
    PromptContainsNewline,
    NegativeContainsOptionSeparator,
    NegativeContainsNewline,
    ShapeUnknown,
    SizeUnknown,
    FrameIncomplete,
    FrameNotPositive,
    FrameUnaligned,
    SeedOutOfRange,
    MultipleImagesRequested,
    LoraMultiplierOutOfRange,
    RefusedByContentFilter,
}

public enum SceneDuplicateFace
{
    Allowed,
    Retried,
    Marked,
}

public enum SceneOutcomeState
{
    Made,
    Withheld,
    Failed,
    Cancelled,
    NotReached,
}

public enum SittingDirectionMode
{
    Broad,
    Theme,
    Story,
}

public enum SittingFrameVerdict
{
    Keep,
    NoSubject,
    SecondSubject,
    FaceTooSmall,
}

public enum SittingLivenessEvidence
{
    Heartbeat,
    NewestOutcome,
    HeaderCreated,
    NoEvidence,
}

public enum SittingLivenessState
{
    NothingToResume,
    Finished,
    Live,
    Interrupted,
}

/// <summary>
/// These match PlanRecordKind number for number, except that Brief stands where Step does and Retry
/// is added after Finished.
/// </summary>
public enum SittingRecordKind
{
    Header,
    Brief,
    Outcome,
    Heartbeat,
    Finished,
    Retry,
}

public enum SittingSplitDegrade
{
    None,
    FewerCardsAvailable,
    FewerChunksThanCards,
}

public enum SittingStopReason
{
    CountReached,
    TimeReached,
    DiskCeiling,
    StoppedByYou,
    Failed,
}
