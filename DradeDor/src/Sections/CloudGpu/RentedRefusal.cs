namespace DradeDor.Sections.CloudGpu;

/// <summary>Why a rented run would not begin; RentedRefusalCopy.Row words each one.</summary>
public enum RentedRefusalKind
{
    NotEntitled,
    Uncosted,
    InsufficientBalance,
    CardChoiceChanged,
    AgreementNotCarried,
    PhotographsNotSent,
    StoreNotCreated,
    StoreNotPlaceable,
    NoAccountKey,
    NoRestrictedKey,
    NoWorkerImage,
    NoCardTicked,
    NoPlaceForTheRun,
    CardNotPlaceable,
    ProviderRefused,
    NoCardFree,
    AccountKeyCannotManageEndpoints,
    AccountKeyNotRecognised,
    RestrictedKeyCannotSubmit,
    RestrictedKeyNotRecognised,
    KeyNotRecognised,
    KeyNotPermitted,
    NoKeyStored,
    EndpointBusy,
    RunPodUnreachable,
    RunPodServerError,
    RunPodRateLimited,
    RunPodNotFound,
    RunPodPayloadTooLarge,
    RunPodBadRequest,
    RunPodConflict,
    RunPodWorkerTimeout,
    RunPodAffinityWorkerGone,
    RunPodUnexpected,
}

/// <summary>The screen a refusal sends the person to for its remedy.</summary>
public enum RentedRefusalDoor
{
    None,
    CloudGpu,
    RunPodKeySettings,
    YourPass,
}

/// <summary>The way past a refusal that a refused screen may offer.</summary>
public enum RentedRefusalOverride
{
    None,
    StartAnyway,
    TryAnyway,
}

/// <summary>Which RunPod host a faulted call went to.</summary>
public enum RunPodPlane
{
    Unknown,
    Control,
    Data,
}

/// <summary>What a refusal was raised with, before Row words it.</summary>
/// <param name="TickedCard">The card ticked for the run, if any.</param>
/// <param name="Detail">The provider's own words.</param>
/// <param name="RaisedSentence">The sentence the fault was raised with.</param>
/// <param name="EstimateCovered">Whether the balance covers the estimate.</param>
/// <param name="RaisedTip">A tip raised with the sentence.</param>
public sealed record RentedRefusalFacts(
    string? TickedCard,
    string? Detail,
    string? RaisedSentence,
    bool EstimateCovered,
    string? RaisedTip);

/// <summary>A rented run that would not begin, as the refused screen words it.</summary>
/// <param name="Framed">
/// Whether the sentence is shown inside RentedRefusalCopy.Frame's opening and closing; false for a
/// pass refusal and a removal sentence, which stand alone.
/// </param>
public sealed record RentedRefusal(
    RentedRefusalKind Kind,
    string Sentence,
    string Remedy,
    RentedRefusalDoor Door,
    RentedRefusalOverride Override,
    bool Framed,
    string? Tip = null)
{
    /// <summary>The words the refused screen shows.</summary>
    public string Shown => Framed ? RentedRefusalCopy.Frame(Sentence, Remedy) : Sentence;
}
