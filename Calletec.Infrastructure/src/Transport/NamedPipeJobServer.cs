/*
 * Accepts named-pipe clients on a background loop and serves each one with its own JsonRpc
 * instance. Each connection gets a per-connection job API, plus the daemon-wide lifetime and
 * identity targets when they are supplied. Start creates the cancellation source and the loop
 * under the gate. StopAsync or a listening fault clears them, and the source's reference identity
 * marks which loop generation is current. Open connections are counted with interlocked operations
 * and announced through ConnectionsChanged. When a connection ends, its token is cancelled after
 * its pipe is released, which ends only that connection's watches.
 */
using System.IO.Pipes;
using Calletec.Core.Capabilities;
using Calletec.Infrastructure.Jobs;
using StreamJsonRpc;

namespace Calletec.Infrastructure.Transport;

/// <summary>
/// Serves one <see cref="IJobApi"/> to any number of pipe connections at once.
/// </summary>
/// <remarks>
/// Several shells and dashboards may attach to the daemon together, so the listener
/// keeps accepting while earlier connections stay open.
/// </remarks>
public sealed class NamedPipeJobServer : IAsyncDisposable
{
	/// <summary>
	/// Guards _shutdown, _acceptLoop, _disposed and _listeningFault; _active is kept outside it
	/// through Interlocked and Volatile alone.
	/// </summary>
	private readonly Lock _gate = new();
	private readonly string _pipeName;
	private readonly IJobApi _api;
	private readonly IWorkerLifetime? _lifetime;
	private readonly IJobServerIdentity? _identity;
	/// <summary>
	/// Null whenever no loop runs; its reference, not its state, tells RetireForFault whether a
	/// dying loop is still the current one.
	/// </summary>
	private CancellationTokenSource? _shutdown;
	private Task? _acceptLoop;
	private int _active;
	private bool _disposed;
	/// <summary>
	/// Written only by RetireForFault; neither Start nor StopAsync clears it.
	/// </summary>
	private Exception? _listeningFault;

	public NamedPipeJobServer(IJobApi api)
		: this(JobRpc.DefaultPipeName, api)
	{
	}

	public NamedPipeJobServer(string pipeName, IJobApi api, IWorkerLifetime? lifetime = null, string? lockPath = null)
	{
		ArgumentException.ThrowIfNullOrEmpty(pipeName);
		ArgumentNullException.ThrowIfNull(api);

		_pipeName = pipeName;
		_api = api;
		_lifetime = lifetime;
		// A blank or null lockPath registers no identity target at all; otherwise the path is made
		// absolute, so the reported value does not depend on the daemon's working directory.
		_identity = string.IsNullOrWhiteSpace(lockPath) ? null : new Identity(Path.GetFullPath(lockPath));
	}

	/// <summary>Identifies this daemon's lockfile over the wire.</summary>
	/// <remarks>
	/// This lets a connection learn which daemon it actually reached.
	/// </remarks>
	private sealed class Identity : IJobServerIdentity
	{
		private readonly string _path;

		public Identity(string lockPath)
		{
			_path = lockPath;
		}

		public Task<string> LockPathAsync(CancellationToken cancellationToken = default)
			=> Task.FromResult(_path);
	}

	public string PipeName => _pipeName;

	public bool IsAccepting
	{
		get
		{
			using (_gate.EnterScope())
			{
				// A loop counts as accepting until StopAsync or RetireForFault clears the field,
				// even while it is between connections.
				return _acceptLoop is not null;
			}
		}
	}

	/// <summary>Connections currently open.</summary>
	public int ActiveConnections => Volatile.Read(ref _active);

	/// <summary>Raised after the count of open connections changes.</summary>
	/// <remarks>
	/// It is raised on whichever thread the connection opened or ended on. A receiver
	/// that needs UI thread affinity has to marshal the call itself.
	/// </remarks>
	public event EventHandler? ConnectionsChanged;

	/// <summary>Raised when the accept loop stops because listening itself failed.</summary>
	/// <remarks>
	/// Without this, the loss of the listener is only visible to whoever next calls
	/// <see cref="Start"/>, which for an embedded server might be never: a later
	/// connection then queues against an endpoint nobody is serving.
	/// </remarks>
	public event EventHandler<ListeningFailedEventArgs>? ListeningFailed;

	/// <summary>The exception that stopped the accept loop, or <c>null</c> while healthy.</summary>
	public Exception? ListeningFault
	{
		get
		{
			using (_gate.EnterScope())
			{
				return _listeningFault;
			}
		}
	}

	public void Start()
	{
		CancellationTokenSource shutdown;

		using (_gate.EnterScope())
		{
			// Start after DisposeAsync throws, and a second Start while a loop exists returns
			// without creating another.
			ObjectDisposedException.ThrowIf(_disposed, this);

			if (_acceptLoop is not null)
			{
				return;
			}

			// The loop receives this exact source rather than reading _shutdown, so it keeps its
			// own generation's token even after a stop or restart replaces the field.
			shutdown = new CancellationTokenSource();
			_shutdown = shutdown;
			_acceptLoop = Task.Run(() => AcceptLoopAsync(shutdown));
		}
	}

	/// <summary>
	/// Stops accepting new work and ends the listener.
	/// </summary>
	/// <remarks>
	/// Existing connections are left alone: stopping the listener does not cancel the
	/// jobs its clients started.
	/// </remarks>
	public async Task StopAsync()
	{
		Task? loop;
		CancellationTokenSource? shutdown;

		using (_gate.EnterScope())
		{
			loop = _acceptLoop;
			shutdown = _shutdown;

			// Cleared before the wait so a retried stop, say after a timed-out
			// host shutdown, tears nothing down a second time.
			_acceptLoop = null;
			_shutdown = null;
		}

		// Returns at once when never started, already stopped, or already retired by a fault.
		if (shutdown is null || loop is null)
		{
			return;
		}

		await shutdown.CancelAsync().ConfigureAwait(false);

		try
		{
			await loop.ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			// Expected: the loop observes the token we just cancelled. Anything
			// else, a faulted task, propagates to the caller unchanged.
		}

		// Disposed only after the loop has finished, so the loop never observes a disposed source.
		shutdown.Dispose();
	}

	private async Task AcceptLoopAsync(CancellationTokenSource shutdown)
	{
		var cancellationToken = shutdown.Token;

		try
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				// A new server instance is created for every client. MaxAllowedServerInstances
				// lets this waiting instance coexist with the ones already connected, and
				// CurrentUserOnly admits only clients running as the same user.
				var pipe = new NamedPipeServerStream(
					_pipeName,
					PipeDirection.InOut,
					NamedPipeServerStream.MaxAllowedServerInstances,
					PipeTransmissionMode.Byte,
					PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

				try
				{
					await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
					await pipe.DisposeAsync().ConfigureAwait(false);
					return;
				}
				catch (IOException)
				{
					// One failed accept should not close the listener for everyone
					// else.
					await pipe.DisposeAsync().ConfigureAwait(false);
					continue;
				}
				catch
				{
					// Anything else means this listener is gone. Retrying would spin
					// while still looking healthy, which is worse than stopping visibly.
					await pipe.DisposeAsync().ConfigureAwait(false);
					throw;
				}

				// Counted before serving starts, so the decrement in ServeConnectionAsync always
				// follows its matching increment.
				Interlocked.Increment(ref _active);
				Raise(ConnectionsChanged);

				// Each connection is served in the background so the next client is
				// accepted at once. Awaiting here would make the pool one-at-a-time,
				// which is exactly what this class exists to avoid.
				_ = ServeConnectionAsync(pipe);
			}
		}
		catch (Exception fault)
		{
			// Reached by the rethrow above or by a failure while constructing the pipe itself.
			RetireForFault(shutdown, fault);
		}
	}

	/// <summary>Records a dying accept loop and tells the owner, exactly once.</summary>
	/// <remarks>
	/// Only the loop for the current generation gets here. A loop that lost a race
	/// with <see cref="StopAsync"/> finds its token already retired and keeps quiet.
	/// </remarks>
	private void RetireForFault(CancellationTokenSource shutdown, Exception fault)
	{
		bool current;

		using (_gate.EnterScope())
		{
			// Example: StopAsync cleared _shutdown and Start installed source B while loop A was
			// failing; A's source is not B, so A leaves B's state and the fault untouched.
			current = ReferenceEquals(_shutdown, shutdown);

			if (current)
			{
				_acceptLoop = null;
				_shutdown = null;
				_listeningFault = fault;
			}
		}

		if (!current)
		{
			return;
		}

		// Disposed here because StopAsync will no longer find this source to dispose it.
		shutdown.Dispose();
		RaiseListeningFailed(fault);
	}

	private async Task ServeConnectionAsync(NamedPipeServerStream pipe)
	{
		// This connection's own end, so its outstanding watches stop when IT drops
		// rather than when some other connection does.
		using var closed = new CancellationTokenSource();

		try
		{
			using var rpc = new JsonRpc(JobRpc.CreateHandler(pipe));

			// DisposeOnDisconnect is off: the pipe is owned by the accept loop and
			// disposed exactly once in the finally below.
			var options = new JsonRpcTargetOptions { DisposeOnDisconnect = false };

			// Each connection gets its own view of the shared job service. A dropped
			// connection ends only the watches IT opened.
			rpc.AddLocalRpcTarget<IJobApi>(new ConnectionScopedJobApi(_api, closed.Token), options);

			// The lifetime is daemon-wide, not per-connection, so it is the same
			// instance no matter how many shells are attached.
			if (_lifetime is not null)
			{
				rpc.AddLocalRpcTarget<IWorkerLifetime>(_lifetime, options);
			}

			// Identification is daemon-wide too: a connection otherwise has no way of
			// knowing WHO it reached.
			if (_identity is not null)
			{
				rpc.AddLocalRpcTarget<IJobServerIdentity>(_identity, options);
			}

			rpc.StartListening();
			// Completion finishes when the connection ends, so this await holds the connection
			// open for its whole life.
			await rpc.Completion.ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			// The connection was cancelled. Not an error.
		}
		catch (RemoteRpcException)
		{
			// The shell has already dropped off mid-message. There is nothing to tell
			// it; the pipe is released either way.
		}
		finally
		{
			// The pipe is released and the count lowered before the watches are cancelled, so a
			// throwing cancellation callback cannot skip them.
			await pipe.DisposeAsync().ConfigureAwait(false);
			Interlocked.Decrement(ref _active);
			Raise(ConnectionsChanged);

			EndWatches(closed);
		}
	}

	/// <summary>Ends this connection's outstanding watches as it drops.</summary>
	/// <remarks>
	/// Cancellation only throws when a registered cancellation callback itself throws.
	/// Such an exception is not the owner's, so it is swallowed rather than left to
	/// end the connection's cleanup.
	/// </remarks>
	private static void EndWatches(CancellationTokenSource closed)
	{
		try
		{
			// Cancel reports callback exceptions wrapped in an AggregateException, which is the
			// only kind caught here.
			closed.Cancel();
		}
		catch (AggregateException)
		{
		}
	}

	private void Raise(EventHandler? subscribers)
	{
		if (subscribers is null)
		{
			return;
		}

		// Handlers are invoked one by one: a handler that throws is its own problem,
		// not a reason to skip the handlers behind it or to unwind the thread it was
		// called on.
		foreach (var handler in subscribers.GetInvocationList())
		{
			try
			{
				((EventHandler)handler).Invoke(this, EventArgs.Empty);
			}
			catch (Exception)
			{
			}
		}
	}

	private void RaiseListeningFailed(Exception fault)
	{
		// Copied to a local so an unsubscribe on another thread cannot null the event between the
		// check and the invocation.
		var subscribers = ListeningFailed;
		if (subscribers is null)
		{
			return;
		}

		var args = new ListeningFailedEventArgs(fault);

		foreach (var handler in subscribers.GetInvocationList())
		{
			try
			{
				((EventHandler<ListeningFailedEventArgs>)handler).Invoke(this, args);
			}
			catch (Exception)
			{
				// A handler is its own problem; see Raise above.
			}
		}
	}

	public async ValueTask DisposeAsync()
	{
		using (_gate.EnterScope())
		{
			// Set under the gate before stopping, so a Start racing with disposal either throws or
			// creates a loop that the following StopAsync still finds and stops.
			_disposed = true;
		}

		await StopAsync().ConfigureAwait(false);
	}
}

/// <summary>
/// Carries the exception that brought a <see cref="NamedPipeJobServer"/>'s accept
/// loop down.
/// </summary>
public sealed class ListeningFailedEventArgs : EventArgs
{
    /// <summary>
    /// Creates a new instance.
    /// </summary>
    /// <param name="fault">
    /// The exception that brought the accept loop down.
    /// </param>
    public ListeningFailedEventArgs(Exception fault)
    {
        Fault = fault;
    }

    /// <summary>
    /// The accept-loop exception.
    /// </summary>
    public Exception Fault { get; }
}
