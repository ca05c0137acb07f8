namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Where the rented-hardware choice waits between the selector capturing it and the planner's
/// cost estimate reading it.
/// </summary>
public interface IRentedGpuChoiceStore
{
    /// <summary>
    /// The recorded choice, or null when the operator has not chosen a pool.
    /// </summary>
    RentedGpuChoice? Choice { get; set; }

    /// <summary>
    /// Records the choice as appliable to any submission authored after this returns; null retracts
    /// the recording, leaving nothing stored.
    /// </summary>
    /// <param name="value">The choice, or null.</param>
    bool TrySetChoice(RentedGpuChoice? value) { Choice = value; return true; }
}
