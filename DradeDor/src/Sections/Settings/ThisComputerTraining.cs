/*
 * Reads the hardware check into the one fact the machine-setup card needs: whether this computer
 * can train, has no card that can, or has one that needs a newer driver. A check that has not
 * finished is NotKnown.
 */
using DradeDor.Onboarding;
using DradeDor.Sections.CloudGpu;
using Calletec.Infrastructure.Hardware;

namespace DradeDor.Sections.Settings;

/// <summary>What the hardware check says about training on this computer.</summary>
public enum ThisComputerTrainingReading
{
    NotKnown,
    CanTrain,
    NoCardThatCanTrain,
    NeedsANewDriver,
}

/// <summary>Reads the hardware check for the machine-setup card.</summary>
public static class ThisComputerTraining
{
    public static ThisComputerTrainingReading Read(HardwareCertificationStep hardware)
    {
        ArgumentNullException.ThrowIfNull(hardware);
        if (hardware.Reading is null)
            return ThisComputerTrainingReading.NotKnown;
        if (!hardware.MachineCanHostCuda || hardware.CardInUseReading is null)
            return ThisComputerTrainingReading.NoCardThatCanTrain;
        // A driver too old for the training tools is the one refusal an update mends.
        if (hardware.Rows.Any(row => row.IsFail && row.Check == PreflightReportBuilder.DriverCheck))
            return ThisComputerTrainingReading.NeedsANewDriver;
        return hardware.TrainingGated
            ? ThisComputerTrainingReading.NoCardThatCanTrain
            : ThisComputerTrainingReading.CanTrain;
    }

    /// <summary>
    /// Whether the machine-setup answer leaves training on this computer: anything but a
    /// Calletec Cloud answer that the cloud actually offers.
    /// </summary>
    public static bool AnswerLeavesTheTrainingHere(bool cloudOnlyChosen, bool rentedRouteTrains,
        CalletecCloudAnswerAvailability answers)
    {
        ArgumentNullException.ThrowIfNull(answers);
        return !(cloudOnlyChosen && answers.OffersCloudOnly(rentedRouteTrains));
    }
}
