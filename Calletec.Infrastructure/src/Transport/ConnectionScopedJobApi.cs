/*
 * Wraps the shared IJobApi for a single connection. Every call except WatchProgressAsync passes
 * straight through with the caller's token. The watch links the caller's token with the
 * connection-closed token, so either one ends the stream. Declaration reports the inner backend's
 * declaration when the inner service has one, and otherwise LocalJobApi's.
 */
using System.Runtime.CompilerServices;
using Calletec.Core.Capabilities;
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Transport;

/// <summary>
/// A per-connection view of a shared <see cref="IJobApi"/>.
/// </summary>
/// <remarks>
/// Several connections share one job service, but each connection's watches should
/// run only while IT is connected. Handing each connection its own instance lets
/// "stop when this connection drops" be done as a cancellation: the server cancels
/// the connection's token as it goes, ending that connection's watches with it.
/// </remarks>
public sealed class ConnectionScopedJobApi : IJobApi, Calletec.Core.Capabilities.IExecutionBackend
{
	private readonly IJobApi _inner;
	/// <summary>
	/// Cancelled by the server when this connection drops; only WatchProgressAsync observes it.
	/// </summary>
	private readonly CancellationToken _connectionClosed;

	public ConnectionScopedJobApi(IJobApi inner, CancellationToken connectionClosed)
	{
		_inner = inner;
		_connectionClosed = connectionClosed;
	}

	public static BackendDeclaration Declared => LocalJobApi.Declared;

	/// <summary>
	/// For example, an inner service that is not an IExecutionBackend reports LocalJobApi.Declared
	/// here.
	/// </summary>
	public BackendDeclaration Declaration => _inner is IExecutionBackend backend ? backend.Declaration : Declared;

	/// <summary>
	/// Only the caller's token reaches the one-shot calls, so a connection drop does not cancel a
	/// submit, pause or other call from this class.
	/// </summary>
	public Task<JobId> SubmitAsync(JobRequest request, CancellationToken cancellationToken = default)
		=> _inner.SubmitAsync(request, cancellationToken);

	public Task<JobSnapshot> GetStatusAsync(JobId id, CancellationToken cancellationToken = default)
		=> _inner.GetStatusAsync(id, cancellationToken);

	public Task<IReadOnlyList<JobSnapshot>> ListAsync(CancellationToken cancellationToken = default)
		=> _inner.ListAsync(cancellationToken);

	public Task<bool> CancelAsync(JobId id, CancellationToken cancellationToken = default)
		=> _inner.CancelAsync(id, cancellationToken);

	public Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default)
		=> _inner.PauseAsync(id, cancellationToken);

	public Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default)
		=> _inner.ResumeAsync(id, cancellationToken);

	public async IAsyncEnumerable<JobProgress> WatchProgressAsync(
		JobId id,
		[EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		// The linked source lives as long as the enumeration and releases its registrations on
		// both tokens when the watch finishes or is disposed.
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _connectionClosed);

		await foreach (var progress in _inner.WatchProgressAsync(id, linked.Token).ConfigureAwait(false))
		{
			yield return progress;
		}
	}
}
