namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>What a place is known to offer a rented store: network volumes, and an S3 API that answers.</summary>
/// <param name="Id">The data centre's id.</param>
/// <param name="Region">The region the data centre belongs to.</param>
/// <param name="SupportsNetworkVolumes">Whether a network volume can be made there.</param>
/// <param name="S3Api">Whether the data centre's S3 API host answered.</param>
public sealed record StoreDataCenterFacts(string Id, string Region, bool SupportsNetworkVolumes, S3ApiHostVerdict S3Api)
{
    /// <summary>A store can be made and reached there.</summary>
    public bool HoldsAStore => SupportsNetworkVolumes && S3Api == S3ApiHostVerdict.Served;

    /// <summary>The S3 API host gave no definite answer.</summary>
    public bool HostUnread => SupportsNetworkVolumes && S3Api == S3ApiHostVerdict.Unanswered;
}
