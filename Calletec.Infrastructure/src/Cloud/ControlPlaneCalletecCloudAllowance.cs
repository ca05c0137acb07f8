/*
 * Answers allowance queries by passing them straight to the control-plane client and returning its
 * snapshot, with no caching or checks of its own.
 */
using Calletec.Core.Cloud;

namespace Calletec.Infrastructure.Cloud;

/// <summary>Allowance from the secure cloud control plane.</summary>
public sealed class ControlPlaneCalletecCloudAllowance : ICalletecCloudAllowance
{
    ICalletecSecureCloudControlPlaneClient _client;

    public ControlPlaneCalletecCloudAllowance(ICalletecSecureCloudControlPlaneClient client)
        => _client = client;

    public Task<CalletecCloudAllowanceSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
        => _client.GetAllowanceAsync(cancellationToken);
}
