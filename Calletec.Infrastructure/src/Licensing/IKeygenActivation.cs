namespace Calletec.Infrastructure.Licensing;

/// <summary>
/// The registration handshake with the licensing service.
///
/// An interface rather than the concrete client, matching every other external boundary
/// in the main process: the managed side builds on this without a live network, and tests
/// run without one. The one concrete implementation is <see cref="KeygenActivation"/>.
/// </summary>
public interface IKeygenActivation
{
    /// <summary>
    /// Whether activation is possible at all — false in a build that carries no policy
    /// (a development clone), where there is nothing to activate against.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>Registers this machine against <paramref name="licenceKey"/>.</summary>
    Task<ActivationResult> ActivateAsync(string licenceKey, string machineFingerprint, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks whether <paramref name="licenceKey"/> belongs on this machine.
    /// Never registers a machine, and
    /// confirms a licence this machine already activated rather than counting it twice.
    /// </summary>
    Task<ActivationResult> ValidateAsync(string licenceKey, string machineFingerprint, CancellationToken cancellationToken = default);

    /// <summary>
    /// Releases the machine on the service side, so the licence can be activated elsewhere.
    /// </summary>
    Task<ActivationResult> DeactivateAsync(string licenceKey, string machineFingerprint, CancellationToken cancellationToken = default);
}
