namespace Calletec.Infrastructure.RunPod;

using Calletec.Infrastructure.Transfer;

/// <summary>Builds the asset transport for a rented store.</summary>
public delegate IAssetTransport RentedStoreTransportFactory(RentedRunStore store, Func<S3CompatibleKey> key);
