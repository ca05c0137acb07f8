/*
 * The age screen a training set passes before a run: its stops are the age-screen gate's
 * sentences, which IsOwnerSentence recognises so they reach the owner as written.
 */
using Calletec.Core.Safeguards;

namespace Calletec.Worker.Safeguards;

public sealed partial class TrainingAgeScreen
{
    /// <summary>
    /// Whether a message is one of the age screen's own stops: a refusal or confirmation request
    /// for a count of photographs, or the refusal of a likeness without photographs made with no
    /// welcome attestation.
    /// </summary>
    public static bool IsOwnerSentence(string? message) =>
        AgeScreenGate.IsRefusalMessage(message)
        || string.Equals(message, AgeScreenGate.NoWelcomeAttestationRefusal, StringComparison.Ordinal);
}
