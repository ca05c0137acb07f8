/*
 * The finished scenes kept across restarts, and how forgetting one went.
 */
namespace DradeDor.Sections.Scenes;

/// <summary>Remembers the finished scenes of this machine.</summary>
public interface IFinishedSceneStore
{
    /// <summary>Every finished scene remembered, oldest first.</summary>
    IReadOnlyList<FinishedScene> Recall();

    /// <summary>Remembers a finished picture; <c>false</c> when the record did not land.</summary>
    bool Remember(SceneImage image);

    /// <summary>Deletes the picture at this path and forgets its scene.</summary>
    SceneForgetResult ForgetScene(string path);
}

/// <summary>How forgetting a scene went.</summary>
public enum SceneForgetResult
{
    /// <summary>The record is gone.</summary>
    Forgotten,
    /// <summary>No record had this path.</summary>
    NotRemembered,
    /// <summary>The record could not be removed, so the picture is kept.</summary>
    KeptWithoutConfirmedPath,
}
