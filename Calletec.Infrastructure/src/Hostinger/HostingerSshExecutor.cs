/*
 * Runs a command on a Hostinger server over ssh as root, with the account's private key written
 * to a file only this user can read for the length of the call. A command that exits non-zero is
 * a HostingerException carrying its last error line.
 */
using System.Diagnostics;

namespace Calletec.Infrastructure.Hostinger;

public sealed class HostingerSshExecutor : IHostingerSshExecutor
{
    private readonly Func<string> _privateKeyPem;

    public HostingerSshExecutor(Func<string> privateKeyPem)
    {
        ArgumentNullException.ThrowIfNull(privateKeyPem);
        _privateKeyPem = privateKeyPem;
    }

    /// <summary>
    /// A non-zero exit turns into a HostingerException, and the output is returned only when the
    /// command succeeded.
    /// </summary>
    public async Task<string> RunAsync(string host, string command, CancellationToken cancellationToken = default)
    {
        var (exit, output, error) = await RunCoreAsync(host, command, cancellationToken).ConfigureAwait(false);
        if (exit != 0)
        {
            // Only the last non-empty trimmed line of stderr is kept; for "Warning: x\nPermission
            // denied (publickey).\n" that is the permission line, and an empty stderr leaves the
            // message ending at the colon.
            var last = error.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
            throw new HostingerException($"The Hostinger server did not run the command (exit {exit}): {last}");
        }

        return output;
    }

    public async Task<bool> PathExistsAsync(string host, string remotePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(remotePath);
        // The path is wrapped in single quotes, and each embedded quote becomes '\'' so the remote
        // shell reads it as part of the path; for example, it's becomes 'it'\''s'.
        var (exit, _, _) = await RunCoreAsync(host, "test -e '" + remotePath.Replace("'", "'\\''", StringComparison.Ordinal) + "'", cancellationToken)
            .ConfigureAwait(false);
        // Any non-zero exit reads as absent, including the exit code of an ssh connection that
        // failed.
        return exit == 0;
    }

    private async Task<(int Exit, string Output, string Error)> RunCoreAsync(string host, string command, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentException.ThrowIfNullOrWhiteSpace(command);
        var pem = _privateKeyPem();
        if (string.IsNullOrWhiteSpace(pem))
            throw new HostingerException("No SSH key for the Hostinger server is stored on this computer.");

        // A fresh GUID in the file name keeps concurrent calls from sharing or overwriting each
        // other's key file.
        var keyFile = Path.Combine(Path.GetTempPath(), "calletec-hostinger-" + Guid.NewGuid().ToString("N") + ".key");
        // The key is written with a single trailing newline whatever whitespace it ended with.
        await File.WriteAllTextAsync(keyFile, pem.TrimEnd() + "\n", cancellationToken).ConfigureAwait(false);
        try
        {
            // On Unix, OpenSSH refuses a private key that other users can read, so the file is
            // limited to its owner before ssh starts.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(keyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            var start = new ProcessStartInfo("ssh")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // BatchMode makes ssh fail instead of prompting, and accept-new records an unseen host
            // key but refuses one that has changed; ArgumentList passes each value as its own
            // argument without local quoting.
            foreach (var arg in new[] { "-i", keyFile, "-o", "BatchMode=yes", "-o", "StrictHostKeyChecking=accept-new", "root@" + host, command })
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start) ?? throw new HostingerException("ssh did not start.");
            // Both streams are drained while the process runs, so a full pipe buffer cannot stall
            // ssh before WaitForExitAsync returns.
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var error = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            return (process.ExitCode, await output.ConfigureAwait(false), await error.ConfigureAwait(false));
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Process.Start raises Win32Exception when no ssh executable can be found.
            throw new HostingerException("ssh is not installed on this computer.", innerException: ex);
        }
        finally
        {
            // The key file is removed on every path out of the try, including failures and
            // cancellation once it has been written.
            File.Delete(keyFile);
        }
    }
}
