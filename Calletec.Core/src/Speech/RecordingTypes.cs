namespace Calletec.Core.Speech;

/// <summary>
/// A labelled speaker as the transcription backend reported it.
/// </summary>
public sealed record RecordingSpeaker(string Id, double Seconds, int Words);

/// <summary>
/// One transcribed word with the moment it was spoken.
/// </summary>
/// <remarks>Times are seconds from the start of the file being diarised.</remarks>
public sealed record RecordingWord(string Text, double Start, double End, string Speaker);

/// <summary>
/// A run of consecutive words attributed to one speaker.
/// </summary>
public sealed record RecordingPart(string Speaker, int FirstWord, int LastWord, double Start, double End);
