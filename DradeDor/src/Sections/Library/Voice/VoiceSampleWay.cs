/*
 * The two ways the voice screen takes a sample.
 */
namespace DradeDor.Sections.Library.Voice;

/// <summary>How the sample is given.</summary>
public enum VoiceSampleWay
{
    /// <summary>One sentence read on the microphone.</summary>
    ReadASentence,
    /// <summary>A recording the person already has, or what this computer plays.</summary>
    UseARecording,
}
