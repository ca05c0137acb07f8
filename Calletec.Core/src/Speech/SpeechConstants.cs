/*
 * Fixed figures for voice work: peak GPU memory in megabytes for preparing and for speaking, and
 * parameter name strings for a recording.
 */
namespace Calletec.Core.Speech;

/// <summary>
/// The peak GPU memory, in megabytes, the voice stages need.
/// </summary>
public static class VoiceHardware
{
    public const int PreparePeakVramMb = 2311;
    public const int SpeakPeakVramMb = 5981;
}

public static class VoiceRecordingParameters
{
    public const string Recording = "recording";
    public const string AnalysisOut = "analysisOut";
    public const string Parts = "parts";
}
