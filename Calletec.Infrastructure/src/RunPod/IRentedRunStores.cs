using Calletec.Infrastructure.Transfer;

namespace Calletec.Infrastructure.RunPod;

/// <summary>Makes, lists and deletes this install's rented stores, and reaches them.</summary>
public interface IRentedRunStores
{
    /// <summary>The install's tag every store name carries.</summary>
    string ThisInstall { get; }

    /// <summary>Whether an S3 key is stored, without which no store can be reached.</summary>
    bool HasS3Key { get; }

    Task<RentedRunStore> CreateAsync(string dataCentre, CancellationToken cancellationToken = default);

    Task<RentedRunStore> CreateStandingAsync(string dataCentre, int gigabytes, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RentedRunStoreListing>> ListOursAsync(CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(RentedRunStore store, CancellationToken cancellationToken = default);

    IAssetTransport TransportFor(RentedRunStore store);

    RentedStoreHandle HandleFor(RentedRunStore store);
}
