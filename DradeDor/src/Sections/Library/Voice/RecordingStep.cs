/*
 * Where the "use a recording" half of the voice screen stands.
 */
namespace DradeDor.Sections.Library.Voice;

/// <summary>The step of using a recording.</summary>
public enum RecordingStep
{
    /// <summary>Choosing a file or listening.</summary>
    Sources,
    /// <summary>Listening to what this computer plays.</summary>
    Listening,
    /// <summary>The recording is being read into parts.</summary>
    Reading,
    /// <summary>The parts are shown on the timeline.</summary>
    Timeline,
}
