/*
 * Adapts the train-again verb on the film's ending to the new-likeness screen. Members that need
 * the screen go through Screen, which resolves it from the provider and reports it to the follow
 * callback. Screen also attaches the cloud GPU view model, with the starter and journal, when the
 * screen has none. The refusal members reach the screen directly and skip that step, so they never
 * attach anything.
 */
using System;
using System.Threading.Tasks;
using DradeDor.Ceremony;
using DradeDor.Ceremony.Passage;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using Calletec.Core.Cloud;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// Calletec Cloud's train-again verb on the film's ending, taken onto the screen
/// that submits training jobs — the same path the library row's action takes.
/// </summary>
/// <remarks>
/// The screen is handed in as a provider: the seam is constructed once at
/// bootstrap, and the mode may need its own <see cref="CloudGpuViewModel"/>
/// attached first — which only attaches over a screen that has no Worker GPU yet.
/// </remarks>
public sealed class NewLikenessCloudTrainAgain : ICalletecCloudTrainAgain
{
    private ICalletecCloudJobStarter? _starter;
    private ICalletecCloudJobJournal? _cloudJobs;
    private Action<ICalletecCloudTrainWatch>? _followed;
    private readonly Func<NewLikenessViewModel?> _newLikeness;
    private readonly Func<CloudGpuViewModel?> _cloudGpu;

    public NewLikenessCloudTrainAgain(
        Func<NewLikenessViewModel?> newLikeness,
        Func<CloudGpuViewModel?> cloudGpu,
        ICalletecCloudJobStarter starter,
        ICalletecCloudJobJournal? cloudJobs = null,
        Action<ICalletecCloudTrainWatch>? followed = null)
    {
        _starter = starter;
        _cloudJobs = cloudJobs;
        _followed = followed;
        // The providers are resolved on every use, so the screen and the GPU view model may be
        // created after this object.
        _newLikeness = newLikeness ?? throw new ArgumentNullException(nameof(newLikeness));
        _cloudGpu = cloudGpu ?? throw new ArgumentNullException(nameof(cloudGpu));
    }

    /// <summary>True when a verb request should take train-again's path here.</summary>
    public bool IsChosen => _starter is not null && Screen().TrainsAgainOnCalletecCloud;

    /// <summary>Starts a training pipeline with the verb's pinned destination.</summary>
    public Task TrainAgainAsync() => Screen().TrainAgainOnCalletecCloudAsync();

    /// <summary>The screen's standing refusal to show; null when none stands.</summary>
    public string? TrainAgainRefusal => _newLikeness()!.TrainAgainRefusal;

    /// <summary>Joins the refusal into the screen's header readout; null clears it.</summary>
    public void SayTrainAgainRefusal(string? refusal) => _newLikeness()!.SayTrainAgainRefusal(refusal);

    /// <summary>
    /// The new-likeness screen, made the seam's submitter — handed the shared
    /// journal, so the submit it records there is the one journal the train-again
    /// and job paths all write — once resolved.
    /// </summary>
    private NewLikenessViewModel Screen()
    {
        NewLikenessViewModel screen = _newLikeness()!;

        // Told over here the screen follows the training like the one the library row
        // starts.
        _followed?.Invoke(screen);

        // This runs on every Screen call, including each read of IsChosen when a starter exists.
        // The follow callback therefore sees the screen repeatedly, and the attach is guarded by
        // HasCalletecCloudGpu. Without a starter, IsChosen stops before Screen is called.
        if (!screen.HasCalletecCloudGpu && _starter is not null)
            screen.AttachCalletecCloudGpu(_cloudGpu()!, _starter, _cloudJobs);

        return screen;
    }
}
