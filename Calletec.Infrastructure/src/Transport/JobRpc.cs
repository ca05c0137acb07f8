/*
 * The wire both ends of the worker pipe agree on: the pipe's name and the message framing and
 * formatting. Messages are JSON-RPC in header-delimited frames, formatted with System.Text.Json,
 * so JobId travels through its JsonConverter as a Guid string.
 */
using System.Security.Cryptography;
using System.Text;
using StreamJsonRpc;

namespace Calletec.Infrastructure.Transport;

public static class JobRpc
{
    /// <summary>The pipe a server listens on when no lock names one.</summary>
    public const string DefaultPipeName = "calletec-jobs";

    /// <summary>
    /// The pipe name for the worker owning <paramref name="lockPath"/>: the same full path always
    /// gives the same name, so every launch for one profile finds the same pipe. The name is
    /// short because on Unix it becomes a socket path.
    /// </summary>
    public static string PipeNameFor(string lockPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(lockPath);
        var full = Path.GetFullPath(lockPath);
        if (OperatingSystem.IsWindows())
        {
            full = full.ToUpperInvariant();
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(full));
        return DefaultPipeName + "-" + Convert.ToHexStringLower(hash, 0, 8);
    }

    /// <summary>The message handler for one end of a connection over <paramref name="stream"/>.</summary>
    public static IJsonRpcMessageHandler CreateHandler(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        return new HeaderDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter());
    }
}
