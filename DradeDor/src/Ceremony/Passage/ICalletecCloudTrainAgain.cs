/*
 * The train-again verb taken onto Calletec Cloud when the owner chose it there.
 * NewLikenessCloudTrainAgain is the implementation.
 */
namespace DradeDor.Ceremony.Passage;

public interface ICalletecCloudTrainAgain
{
    /// <summary>True when train-again should take the cloud's path.</summary>
    bool IsChosen { get; }

    /// <summary>Starts the cloud training again.</summary>
    Task TrainAgainAsync();

    /// <summary>The standing refusal to show, or null.</summary>
    string? TrainAgainRefusal { get; }

    /// <summary>Says the refusal on the screen; null clears it.</summary>
    void SayTrainAgainRefusal(string? refusal);
}
