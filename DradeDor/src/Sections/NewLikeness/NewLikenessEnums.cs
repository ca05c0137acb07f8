/*
 * The small value sets of the New likeness screen: its steps and how each stands, which
 * photographs a result filter shows, the parts of the set meter, the removal sweeps it asks
 * about, the verdict a photograph tip gives, and how a training on Calletec Cloud ended.
 */
namespace DradeDor.Sections.NewLikeness;

/// <summary>The steps of making a likeness, in walk order.</summary>
public enum NewLikenessStep
{
    Parts,
    Name,
    Choose,
    Review,
    Train,
}

/// <summary>How a step stands in the walk.</summary>
public enum NewLikenessStepMark
{
    Done,
    Current,
    Ahead,
}

/// <summary>Which photographs the result filter shows.</summary>
public enum NewLikenessResult
{
    All,
    WillTrain,
    WillNotTrain,
    SetAside,
}

/// <summary>A part of the set meter.</summary>
public enum NewLikenessMeterPart
{
    /// <summary>Photographs the set holds toward what it wants.</summary>
    Held,
    /// <summary>Photographs the set still wants.</summary>
    Wanted,
    /// <summary>Photographs beyond what the set wants.</summary>
    Extra,
}

/// <summary>The photographs a removal sweep takes out.</summary>
public enum RemovalSweep
{
    /// <summary>Photographs whose file is gone.</summary>
    Missing,
    /// <summary>Photographs that cannot train.</summary>
    Unusable,
    /// <summary>Photographs marked for removal.</summary>
    Marked,
    /// <summary>Every photograph: clear and start again.</summary>
    EntireSet,
}

/// <summary>What a photograph tip says of the photograph.</summary>
public enum PhotographTipVerdict
{
    WillTrain,
    WillNotTrain,
    SetAside,
}

/// <summary>How a training on Calletec Cloud ended, as far as this computer knows.</summary>
public enum CalletecCloudTrainEnd
{
    Unknown,
    Succeeded,
    Finished,
    Delivered,
    DeliveryFailed,
    NotALikeness,
    Failed,
    Cancelled,
    Stopped,
    StopUnconfirmed,
    Abandoned,
    Closed,
    HeldPastCeiling,
    NotListed,
    Unanswered,
}
