namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Where the place-one-run choice is recorded.
/// </summary>
public interface IRunPlaceChoiceStore
{
    /// <summary>
    /// The operator's recorded choice, or null while none was recorded.
    /// </summary>
    RunPlaceChoice? Choice { get; set; }

    /// <summary>
    /// True once <see cref="Choice"/> names anything.
    /// </summary>
    bool IsChosen { get; }

    /// <summary>
    /// Records the choice as appliable to any submission authored after this returns; null retracts
    /// the recording, restoring the nothing-chosen state.
    /// </summary>
    /// <param name="value">The choice, or null.</param>
    bool TrySetChoice(RunPlaceChoice? value) { Choice = value; return true; }
}
