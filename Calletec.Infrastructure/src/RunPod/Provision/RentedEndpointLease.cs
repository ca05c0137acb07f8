/*
 * A holder's share of a role's rented endpoint. Releasing it hands the share back (the last
 * release stands the endpoint down); unpausing raises a paused endpoint's workers again. Both go
 * back to the lifecycle that handed the lease out.
 */
namespace Calletec.Infrastructure.RunPod.Provision;

public sealed class RentedEndpointLease
{
    private readonly Func<ValueTask<RentedEndpointStandDown>> _release;
    private readonly Func<CancellationToken, ValueTask<RentedEndpointUnpause>> _unpause;
    private int _released;

    public RentedEndpointLease(
        string endpointId,
        EndpointRole role,
        bool wasCreated,
        bool wasRestored,
        Func<ValueTask<RentedEndpointStandDown>> release,
        Func<CancellationToken, ValueTask<RentedEndpointUnpause>> unpause)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        ArgumentNullException.ThrowIfNull(release);
        ArgumentNullException.ThrowIfNull(unpause);
        EndpointId = endpointId;
        Role = role;
        WasCreated = wasCreated;
        WasRestored = wasRestored;
        _release = release;
        _unpause = unpause;
    }

    public string EndpointId { get; }

    public EndpointRole Role { get; }

    public bool WasCreated { get; }

    public bool WasRestored { get; }

    /// <summary>Hands the share back once; a second release answers AlreadyReleased.</summary>
    public ValueTask<RentedEndpointStandDown> ReleaseAsync() =>
        Interlocked.Exchange(ref _released, 1) == 0
            ? _release()
            : ValueTask.FromResult(RentedEndpointStandDown.AlreadyReleased);

    /// <summary>Raises a paused endpoint's workers again while the lease is held.</summary>
    public ValueTask<RentedEndpointUnpause> UnpauseAsync(CancellationToken cancellationToken = default) =>
        Volatile.Read(ref _released) != 0
            ? ValueTask.FromResult(RentedEndpointUnpause.AlreadyReleased)
            : _unpause(cancellationToken);
}
