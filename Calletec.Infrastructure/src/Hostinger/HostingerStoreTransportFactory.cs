namespace Calletec.Infrastructure.Hostinger;

using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.Transfer;

/// <summary>
/// Builds the one shared <see cref="IAssetTransport"/> façade that every
/// Hostinger store launch uses. Constructed per launch, with the store's own
/// credential provider, matching how a RunPod/S3-compatible store constructs
/// its own transport.
/// </summary>
public delegate IAssetTransport HostingerStoreTransportFactory(HostingerRunStore store, Func<S3CompatibleKey> key);
