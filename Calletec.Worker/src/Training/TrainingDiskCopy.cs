/*
 * The sentences a training run that found its drive full shows, one for each phase and drive
 * letter, and the test that tells them from the trainer's own text.
 */
using Calletec.Core.Training;

namespace Calletec.Worker.Training;

public static class TrainingDiskCopy
{
    /// <summary>
    /// Preparing and caption phases had not begun learning, so nothing was saved yet; every other
    /// phase keeps the hours already completed. The drive letter, when known, names the drive.
    /// </summary>
    public static string DiskFullMessage(TrainingPhase phase, char? drive)
    {
        var opening = drive is { } letter
            ? "Training stopped because drive " + char.ToUpperInvariant(letter) + ": is full."
            : "Training stopped because the disk is full.";
        return phase switch
        {
            TrainingPhase.CacheLatents or TrainingPhase.CacheTextEncoder =>
                opening + " Your photographs are unchanged. Free some space, then train again.",
            _ => opening + " Every hour already completed is saved. Free some space, then choose Resume.",
        };
    }

    /// <summary>Every sentence DiskFullMessage can give: each phase, with no drive and with each drive letter.</summary>
    public static IEnumerable<string> EveryDiskFullMessage()
    {
        foreach (var phase in Enum.GetValues<TrainingPhase>())
        {
            yield return DiskFullMessage(phase, null);
            for (var letter = 'A'; letter <= 'Z'; letter++)
            {
                yield return DiskFullMessage(phase, letter);
            }
        }
    }

    /// <summary>Whether a message is one of the disk-full sentences, matched exactly.</summary>
    public static bool IsNoRoomMessage(string? message) =>
        message is not null && EveryDiskFullMessage().Contains(message, StringComparer.Ordinal);
}
