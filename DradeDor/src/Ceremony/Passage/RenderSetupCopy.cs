/*
 * Holds every wording for render setup problems and the labels of the actions that resolve them,
 * so each screen shows the same text. RenderSetupGap pairs a RenderSetupKind with its notice and
 * detail. It decides from the kind alone which action is offered: Download for a model still
 * arriving, or Settings for a missing or unseen model or a broken runtime. The Settings button's
 * wording also follows the kind.
 */
using DradeDor.Onboarding;
using DradeDor.Onboarding.Acquisition;

namespace DradeDor.Ceremony.Passage;

/// <summary>The words a render problem is shown in, everywhere it is shown.</summary>
public static class RenderSetupCopy
{
    public const string DownloadLabel = "Download";
    public const string OpenSettingsLabel = "Open Settings";
    public const string FetchMissingLabel = "Fetch what is missing";
    public const string CheckRenderModelLabel = "Check the render model";

    public const string UnseenModelNotice = "The render model is on this machine, "
                                             + "but the render tools could not find it. "
                                             + "Your likeness is kept.";
    public const string MissingModelNotice = "The render model is not on this machine yet. "
                                             + "Your likeness is kept.";
    /// <summary>
    /// The Settings summary for an unseen model is the notice text without its closing sentence
    /// about the likeness.
    /// </summary>
    public const string UnseenModelSettingsSummary = "The render model is on this machine, "
                                                     + "but the render tools could not find it.";
    public const string UnseenModelSettingsNote = "Checks the render model and fetches it again only "
                                                  + "if it does not match. Nothing else is downloaded.";
    public const string FailedFirstSceneHeadline = "The first scene could not be rendered.";
    public const string FailedFirstSceneBody = "Your likeness is kept. "
                                               + "Repair the tools in Settings, "
                                               + "then make a scene.";

    /// <summary>
    /// BrokenRuntimeNotice and GenericFailureNotice hold the same text, which is the headline and
    /// body above joined into one run.
    /// </summary>
    public const string BrokenRuntimeNotice = "The first scene could not be rendered. "
                                              + "Your likeness is kept. Repair the tools in Settings, "
                                              + "then make a scene.";
    public const string GenericFailureNotice = "The first scene could not be rendered. "
                                               + "Your likeness is kept. Repair the tools in Settings, "
                                               + "then make a scene.";
    public const string PassageUnseenModelHeadline = "The render model is on this machine, but the render tools could not find it";
    public const string PassageArrivingLead = "The render model is not on this machine yet.";
    public const string PassageArrivingWithoutFigure = "Training continues, "
                                                       + "and the picture model can download in the background while it runs.";
    /// <summary>
    /// ByteSize.Describe renders the remaining byte count; the rest matches
    /// PassageArrivingWithoutFigure, so the two differ only by the leading size sentence.
    /// </summary>
    public static string PassageArrivingWithFigure(long remainingBytes) =>
        $"About {ByteSize.Describe(remainingBytes)} is left to come. "
        + "Training continues, and the picture model can download in the background while it runs.";
    public const string PassageBrokenRuntimeNotice = "The render tools on this machine are incomplete. "
                                                     + "Repair them in Settings before a scene can be made.";

    public const string ShowWorkerDetailLabel = "Show the technical detail";
    public const string HideWorkerDetailLabel = "Hide the technical detail";
}

/// <summary>What is in the way of the first picture, said in its own words.</summary>
public readonly record struct RenderSetupGap(
    RenderSetupKind Kind,
    string Notice,
    string Detail,
    bool PromisesScenes)
{
    /// <summary>
    /// Only an arriving model offers Download, and OffersSettings leaves that kind out, so the two
    /// actions never appear together.
    /// </summary>
    public bool OffersDownload => Kind is RenderSetupKind.ArrivingModel;

    /// <summary>
    /// Any kind outside these three offers neither action.
    /// </summary>
    public bool OffersSettings => Kind is RenderSetupKind.MissingModel
        or RenderSetupKind.UnseenModel
        or RenderSetupKind.BrokenRuntime;

    /// <summary>
    /// Kinds without their own wording, BrokenRuntime included, fall to the plain Open Settings
    /// label; UnseenModel, for example, shows "Check the render model".
    /// </summary>
    public string SettingsLabel => Kind switch
    {
        RenderSetupKind.MissingModel => RenderSetupCopy.FetchMissingLabel,
        RenderSetupKind.UnseenModel => RenderSetupCopy.CheckRenderModelLabel,
        _ => RenderSetupCopy.OpenSettingsLabel,
    };
}
