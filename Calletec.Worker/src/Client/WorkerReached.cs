/*
 * Pairs a nullable pipe client, or a retired flag, with the WorkerReach reason behind it.
 */
using Calletec.Infrastructure.Transport;

namespace Calletec.Worker.Client;

public readonly record struct WorkerReached(NamedPipeJobClient? Client, WorkerReach Why);

public readonly record struct WorkerRetirement(bool Retired, WorkerReach Why);
