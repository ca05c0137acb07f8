/*
 * The training setup mode, read from the machine setup: where the person said training is meant to
 * run (the compute intent kept by the acquisition area). Not asked yet reads as this computer.
 */
using Calletec.Core.Cloud;
using DradeDor.Onboarding.Acquisition;

namespace DradeDor.Composition;

/// <summary>The <see cref="ICalletecTrainingSetupChoice"/> of the machine setup's compute intent.</summary>
internal sealed class MachineSetupTrainingSetupChoice(IComputeIntentStore intent) : ICalletecTrainingSetupChoice
{
    private readonly IComputeIntentStore _intent = intent ?? throw new ArgumentNullException(nameof(intent));

    public CalletecTrainingSetupMode Mode => _intent.Current switch
    {
        ComputeIntent.RentedGpu => CalletecTrainingSetupMode.CloudOnly,
        ComputeIntent.Both => CalletecTrainingSetupMode.Both,
        _ => CalletecTrainingSetupMode.Local,
    };
}
