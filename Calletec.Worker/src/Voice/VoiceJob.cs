/*
 * Job kind names for voice preparation and speaking, and the parameter keys their requests carry.
 */
namespace Calletec.Worker.Voice;

public static class VoiceJobKinds
{
    public const string Prepare = "voice-prepare";
    public const string Speak = "voice-speak";
}

public static class VoiceParameters
{
    /// <summary>
    /// The wire value is picturedConsentLikenessId, not the constant's shorter name; match requests
    /// by this value.
    /// </summary>
    public const string LikenessId = "picturedConsentLikenessId";
    public const string Clips = "clips";
    public const string Text = "text";
    public const string OutPath = "outPath";
    public const string Seed = "seed";
    public const string FreeVramMb = "freeVramMb";
}
