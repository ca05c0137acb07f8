/*
 * What the worker's frames job took from a window recording: the frames it kept, each with where
 * in the recording it was and the face it found, how many had something drawn over the person,
 * and how the read ended.
 */
using Calletec.Infrastructure.Pipeline;

namespace DradeDor.Sections.NewLikeness.WindowRecording;

/// <summary>How reading a recording's frames ended.</summary>
public enum RecordingEnd
{
    /// <summary>The frames were read.</summary>
    Read,
    /// <summary>The recording never moved, so there was nothing to take.</summary>
    Still,
    /// <summary>No reader could take the frames.</summary>
    Failed,
}

/// <summary>One frame kept from a recording.</summary>
public sealed record RecordedFrame(string Path, long? AtMilliseconds, string Frame, int? Person, IReadOnlyList<float>? Feature, FaceBox? Face);

/// <summary>A face found in a frame, in the frame's pixels.</summary>
public readonly record struct FaceBox(int X, int Y, int Width, int Height);

/// <summary>The frames of one recording.</summary>
public sealed record RecordingFrames(IReadOnlyList<RecordedFrame> Frames, int OverlayOnPerson, RecordingEnd End, string? Failure = null)
{
    /// <summary>No frames, because nothing could read them.</summary>
    public static RecordingFrames NoReader { get; } = new([], 0, RecordingEnd.Failed);

    /// <summary>The frames the worker kept.</summary>
    public static RecordingFrames From(PipelineFramesResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var frames = result.Kept
            .Select(kept => new RecordedFrame(kept.Path, kept.TimeMs, kept.Frame, kept.Person, kept.Feature,
                kept.Face is [var x, var y, var w, var h] ? new FaceBox(x, y, w, h) : null))
            .ToList();
        return new RecordingFrames(frames, result.LeftOut.OverlayOnPerson, result.Sampled == 0 ? RecordingEnd.Still : RecordingEnd.Read);
    }
}
