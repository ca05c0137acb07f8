/*
 * The consent wordings a record can be given under, by version, and the boxes each requires. A
 * record under a version not listed here permits nothing. The voice-only wording (2026-11-27) is
 * the one given for a likeness made from a voice alone.
 */
namespace Calletec.Core.Consent;

/// <summary>The consent wordings and the boxes they require.</summary>
public static class PicturedConsentWording
{
    /// <summary>The pictured-consent wording records are given under now.</summary>
    public const string Current = "2026-11-09";

    /// <summary>The wording for a likeness made from a voice alone.</summary>
    public const string VoiceOnly = "2026-11-27-voice-only";

    /// <summary>The box that says the person pictured consents.</summary>
    public const string ConsentsBox = "consents";

    /// <summary>The box that lets the model speak in the original voice.</summary>
    public const string VoiceBox = "voice";

    /// <summary>The boxes a voice-only record must carry for the voice to be used.</summary>
    public static IReadOnlyList<string> VoiceOnlyRequiredBoxes { get; } = [VoiceBox];

    private static readonly FrozenDictionary<string, IReadOnlyList<string>> Required =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
        {
            [Current] = [ConsentsBox],
            [VoiceOnly] = [ConsentsBox, VoiceBox],
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>The boxes a wording requires, or null for a version this build does not know.</summary>
    public static IReadOnlyList<string>? RequiredBoxesFor(string? wordingVersion)
        => wordingVersion is not null && Required.TryGetValue(wordingVersion, out var boxes) ? boxes : null;

    /// <summary>Whether the wording is the voice-only one.</summary>
    public static bool IsVoiceOnly(string? wordingVersion)
        => string.Equals(wordingVersion, VoiceOnly, StringComparison.Ordinal);
}
