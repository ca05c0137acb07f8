/*
 * Stable codes callers can branch on instead of the shown message, which is free to change. None,
 * the zero value and the default, means no such reason applies.
 */
namespace Calletec.Infrastructure.Licensing;

/// <summary>
/// Why an activation could not be started at all, where that is worth telling the owner
/// apart from an ordinary failed check. A constant, not the message — the message is
/// shown to the owner and is free to be reworded.
/// </summary>
public enum ActivationFailureReason
{
    /// <summary>
    /// An ordinary failed check carries None, because only failures worth telling apart get their
    /// own code.
    /// </summary>
    None,

    /// <summary>The build carries no policy, so there was nothing to ask. Only a development build.</summary>
    NotConfigured,

    /// <summary>The server refused this key — invalid, revoked or expired.</summary>
    KeyRejected,

    /// <summary>
    /// The server, asked to find a key by its full value, could not — either this build has
    /// the wrong policy or the key is not one anyone issued.
    /// </summary>
    KeyNotRecognised,

    /// <summary>The licence is already active on another machine.</summary>
    ActiveOnAnotherMachine,

    /// <summary>The server could not be reached.</summary>
    ServerUnreachable,

    /// <summary>The server answered with something this client cannot make sense of.</summary>
    Unverifiable,
}
