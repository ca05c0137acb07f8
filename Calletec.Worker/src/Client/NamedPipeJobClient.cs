/*
 * One client connection to a worker's pipe: the job API, the worker's lifetime and its identity,
 * each a proxy over one JSON-RPC connection made by JobRpc.CreateHandler, the same framing the
 * server uses. Disposing it closes the connection.
 */
using System.IO.Pipes;
using Calletec.Infrastructure.Transport;
using StreamJsonRpc;

namespace Calletec.Worker.Client;

public sealed class NamedPipeJobClient : IAsyncDisposable
{
    private readonly NamedPipeClientStream _pipe;
    private readonly JsonRpc _rpc;

    private NamedPipeJobClient(NamedPipeClientStream pipe, JsonRpc rpc)
    {
        _pipe = pipe;
        _rpc = rpc;
        Api = rpc.Attach<IJobApi>();
        Lifetime = rpc.Attach<IWorkerLifetime>();
        Identity = rpc.Attach<IJobServerIdentity>();
        rpc.StartListening();
    }

    public string PipeName { get; private init; } = string.Empty;

    public IJobApi Api { get; }

    public IWorkerLifetime Lifetime { get; }

    public IJobServerIdentity Identity { get; }

    /// <summary>Completes when the connection ends.</summary>
    public Task Completion => _rpc.Completion;

    /// <summary>
    /// Connects within <paramref name="timeout"/>; null when nothing answered in time. A pipe this user
    /// may not open throws <see cref="UnauthorizedAccessException"/>.
    /// </summary>
    public static async Task<NamedPipeJobClient?> TryConnectAsync(
        string pipeName,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(pipeName);
        var pipe = new NamedPipeClientStream(
            ".",
            pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            await pipe.ConnectAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is TimeoutException or IOException)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            return null;
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return new NamedPipeJobClient(pipe, new JsonRpc(JobRpc.CreateHandler(pipe))) { PipeName = pipeName };
    }

    public async ValueTask DisposeAsync()
    {
        _rpc.Dispose();
        await _pipe.DisposeAsync().ConfigureAwait(false);
    }
}
