/*
 * Derives this machine's identity as the lowercase 64-character hex SHA-256 of the machine name,
 * OS platform, processor count and an environment-reported host name, joined with "|". It is
 * computed on the first read of Current and cached for the instance's lifetime.
 */
using System.Security.Cryptography;
using System.Text;
using Calletec.Core.Licensing;

namespace Calletec.Infrastructure.Licensing;

/// <summary>
/// Computes this machine's identity as a stable SHA-256 hex digest of coarse
/// host properties. The value is computed once per instance.
/// </summary>
public sealed class EnvironmentMachineFingerprint : IMachineFingerprint
{
    /// <summary>
    /// Lazy&lt;string&gt; defaults to thread-safe initialization, so concurrent first reads compute
    /// the value only once.
    /// </summary>
    private readonly Lazy<string> _current = new(Compute);

    public string Current => _current.Value;

    private static string Compute()
    {
        // Coarse host properties: machine name, platform, processor count and
        // the host name the environment reports.
        var parts = new[]
        {
            Environment.MachineName,
            Environment.OSVersion.Platform.ToString(),
            Environment.ProcessorCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            RuntimeMachineSalt()
        };
        // The "|" join and the invariant-culture processor count keep the basis identical across
        // runs and locales; any change to the parts or their order changes every machine's
        // identity.
        var basis = string.Join("|", parts);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(basis));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string RuntimeMachineSalt()
    {
        try
        {
            // COMPUTERNAME is tried first, then HOSTNAME; if neither is set or the value is empty,
            // the salt falls back to Environment.MachineName.
            var computerName = Environment.GetEnvironmentVariable("COMPUTERNAME")
                ?? Environment.GetEnvironmentVariable("HOSTNAME");
            return string.IsNullOrEmpty(computerName) ? Environment.MachineName : computerName;
        }
        catch (System.Security.SecurityException)
        {
            return Environment.MachineName;
        }
    }
}
