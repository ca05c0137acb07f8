/*
 * A rented run's stores on the owner's Hostinger server: its S3-compatible object storage at the
 * address CALLETEC_HOSTINGER_S3_URL names, a bucket and a key prefix per run, reached with the
 * storage's own key read at each request. With no address set there is no store to reach.
 */
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.Transfer;

namespace Calletec.Infrastructure.Hostinger;

public sealed class HostingerRunStores : IHostingerRunStores
{
    public const string UrlVariable = "CALLETEC_HOSTINGER_S3_URL";

    private readonly IHostingerObjectStorageCredentials _credentials;
    private readonly HostingerStoreTransportFactory _transports;

    public HostingerRunStores(IHostingerObjectStorageCredentials credentials)
        : this(credentials, null)
    {
    }

    internal HostingerRunStores(IHostingerObjectStorageCredentials credentials, HostingerStoreTransportFactory? transports)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        _credentials = credentials;
        _transports = transports
            ?? ((store, key) => new RunPodVolumeAssetTransport(Endpoint, HostingerS3Api.DefaultRegion, store.Bucket, key));
    }

    public bool HasObjectStorageCredentials => _credentials.HasCredentials;

    public IAssetTransport TransportFor(HostingerRunStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        return _transports(store, _credentials.GetRustFs);
    }

    public HostingerStoreHandle HandleFor(HostingerRunStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        return new HostingerStoreHandle(Endpoint, store.Bucket, HostingerS3Api.DefaultRegion, store.Prefix, _credentials.GetRustFs());
    }

    private static Uri Endpoint =>
        System.Environment.GetEnvironmentVariable(UrlVariable) is { Length: > 0 } address
            ? new Uri(address)
            : throw new HostingerException("No address of the Hostinger server's object storage is set (" + UrlVariable + ").");
}
