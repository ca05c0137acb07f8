/*
 * The small value sets of the passage: which child the host shows, the run sentence's tone and
 * mark, the run commands' kinds and glyphs, the passage line's head, labels and alignment, the
 * render-setup gaps, the turbo prefetch's states, the overrides a refusal may offer, and how a
 * compare came out.
 */
namespace DradeDor.Ceremony.Passage;

/// <summary>Which child the host shows: the passage while training, the ceremony after.</summary>
public enum PassagePhase
{
    Passage,
    Crown,
    FirstLight,
    Compare,
}

public enum RunSentenceTone
{
    Quiet,
    Warn,
    Error,
}

public enum RunSentenceMark
{
    Information,
    Done,
    Paused,
}

public enum RunCommandKind
{
    Pause,
    Resume,
    Stop,
    TrainAgain,
    Continue,
    ChooseTheVersion,
    MakeAScene,
    FirstSceneRemedy,
    StoppedRepair,
}

public enum RunCommandGlyph
{
    None,
    Pause,
    Resume,
    Stop,
}

public enum PassageLineHead
{
    None,
    Moving,
    Paused,
    Stopped,
    Done,
    Failed,
}

public enum PassageLineLabelState
{
    Ahead,
    Current,
    Done,
    Failed,
}

public enum PassageLineAlign
{
    Centre,
}

public enum RenderSetupKind
{
    MissingModel,
    ArrivingModel,
    UnseenModel,
    BrokenRuntime,
}

public enum TurboPrefetchState
{
    Idle,
    Checking,
    Waiting,
    Downloading,
    Ready,
    Failed,
    Unavailable,
}

/// <summary>How many of a compare's pictures came back.</summary>
public enum CompareOutcome
{
    AllShown,
    SomeUnavailable,
    NoneShown,
}

/// <summary>The expression a compare picture asks of the likeness.</summary>
public enum CompareExpression
{
    AsItCame,
}

/// <summary>Which strip the run body shows under the line.</summary>
public enum RunStrip
{
    None,
    Model,
    Record,
    Pictures,
}

/// <summary>How a first look (the first scene, or the compare pictures) ended.</summary>
public enum FirstLightResult
{
    Success,
    Cancelled,
    Faulted,
    NoPath,
    NoTrigger,
    NoWorker,
    RenderModelArriving,
}
