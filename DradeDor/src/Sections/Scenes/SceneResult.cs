/*
 * How one scene render ended, for the telemetry outcome.
 */
namespace DradeDor.Sections.Scenes;

/// <summary>The outcome of a scene render.</summary>
public enum SceneResult
{
    Success,
    NoPath,
    NoWorker,
    Failed,
    Withheld,
    Blocked,
    Unavailable,
    Refused,
    Cancelled,
}
