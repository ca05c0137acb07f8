/*
 * Connects to a named pipe within a timeout and yields a job client that may be null.
 */
namespace Calletec.Worker.Client;

using Calletec.Infrastructure.Transport;

internal delegate Task<NamedPipeJobClient?> PipeConnector(string pipeName, TimeSpan timeout, CancellationToken cancellationToken);
