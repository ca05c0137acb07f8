/*
 * Thrown when a voice-use job is refused; EnsureLocalVoiceAllowed passes in whichever voice
 * refusal applied.
 */
using System;

namespace Calletec.Infrastructure.Consent;

public sealed class VoiceConsentRefusedException : InvalidOperationException
{
    public VoiceConsentRefusedException()
        : base(PicturedConsentEnforcement.VoiceNotCoveredRefusal)
    {
    }

    public VoiceConsentRefusedException(string message)
        : base(message)
    {
    }

    public VoiceConsentRefusedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
