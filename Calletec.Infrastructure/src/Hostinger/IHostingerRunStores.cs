/*
 * Per-store lookups: each call takes a HostingerRunStore and returns that store's own transport or
 * handle.
 */
namespace Calletec.Infrastructure.Hostinger;

using Calletec.Infrastructure.Transfer;

/// <summary>Hands out the transport and handle for a Hostinger run store.</summary>
public interface IHostingerRunStores
{
    /// <summary>True when the account-level object-storage credentials are stored.</summary>
    bool HasObjectStorageCredentials { get; }

    /// <summary>
    /// The asset transport used to move files for the given store.
    /// </summary>
    IAssetTransport TransportFor(HostingerRunStore store);

    HostingerStoreHandle HandleFor(HostingerRunStore store);
}
