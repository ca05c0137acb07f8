/*
 * The voice gate's answers, in the order VoiceAvailability checks them.
 */
namespace DradeDor.Sections.Library.Voice;

/// <summary>What stands between a likeness and its voice.</summary>
public enum VoiceGate
{
    /// <summary>Nothing: Voice is open.</summary>
    Open,
    /// <summary>The consent cannot be read, or is revoked or retired.</summary>
    NotOpen,
    /// <summary>The consent does not cover voice.</summary>
    NoConsent,
    /// <summary>The voice feature setting is off.</summary>
    Off,
    /// <summary>The voice models are not all downloaded.</summary>
    FilesMissing,
    /// <summary>The pass does not include Voice.</summary>
    NoPass,
    /// <summary>The graphics card cannot run Voice.</summary>
    NoGpu,
}
