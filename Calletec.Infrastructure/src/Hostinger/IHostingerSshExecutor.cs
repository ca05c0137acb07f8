namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// A narrow, command-running seam over the handful of commands this milestone
/// ever needs to run on a single, already-known VM — deliberately not a
/// general-purpose remote shell.
/// </summary>
public interface IHostingerSshExecutor
{
    /// <summary>
    /// Runs one fixed, trusted command on <paramref name="host"/> and returns
    /// its stdout on a successful exit. A non-zero exit, an authentication
    /// rejection, a host-key mismatch, a timeout, or an unreachable host all
    /// raise, never a partially-successful result this interface would then
    /// hand back as if the caller's command had succeeded cleanly.
    /// </summary>
    Task<string> RunAsync(string host, string command, CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether <paramref name="remotePath"/> exists on <paramref name="host"/>,
    /// without ever raising for "it does not exist" — only for connection or
    /// authentication failure, which must stay distinguishable from a clean
    /// absent-check answer.
    /// </summary>
    Task<bool> PathExistsAsync(string host, string remotePath, CancellationToken cancellationToken = default);
}
