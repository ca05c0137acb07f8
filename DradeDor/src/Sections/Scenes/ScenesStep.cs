/*
 * The steps of the Scenes passage, in order, and how each shows on the step bar.
 */
namespace DradeDor.Sections.Scenes;

/// <summary>A step of the Scenes passage; the order is the walk's order.</summary>
public enum ScenesStep
{
    Frame,
    Scene,
    Pictures,
}

/// <summary>How a step shows on the step bar.</summary>
public enum ScenesStepMark
{
    /// <summary>Not reached yet.</summary>
    Todo,
    /// <summary>Passed.</summary>
    Done,
    /// <summary>The step on screen.</summary>
    Current,
    /// <summary>Ahead of the step on screen, and open to it.</summary>
    Ahead,
}
