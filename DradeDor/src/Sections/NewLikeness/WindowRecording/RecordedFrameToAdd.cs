using DradeDor.Wizard;

namespace DradeDor.Sections.NewLikeness.WindowRecording;

/// <summary>One frame going to the library — its path, its bytes, and the source it
/// counts as.</summary>
internal sealed record RecordedFrameToAdd(
    string Path, ReadOnlyMemory<byte> Bytes, VideoFrameSource Source);
