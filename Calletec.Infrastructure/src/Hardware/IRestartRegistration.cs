namespace Calletec.Infrastructure.Hardware;

/// <summary>
/// Whether this Calletec install asks Windows to restart it when the device restarts.
/// </summary>
public interface IRestartRegistration
{
    /// <summary>Whether restart registration is available on this device.</summary>
    bool IsSupported { get; }

    /// <summary>
    /// Asks Windows to restart this install after a device restart.
    /// </summary>
    /// <param name="arguments">What Calletec is started with, beyond the path itself.</param>
    /// <returns>Whether the registration was made.</returns>
    bool Register(string arguments);

    /// <summary>
    /// Removes the restart registration.
    /// </summary>
    void Unregister();
}
