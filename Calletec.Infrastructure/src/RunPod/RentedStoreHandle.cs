/*
 * Packages what a subprocess needs to reach a store over S3: endpoint, bucket, signing region, key
 * prefix, whether the store is mounted, and the key. Construction trims and validates each text
 * part, so a handle never carries a blank bucket, region or prefix. For builds the handle from a
 * store, taking the endpoint and region from the store's data centre.
 */
namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// The half of a rented run's storage a subprocess can use without the install: what it
/// needs to reach the volume across the process boundary with nothing kept open.
/// </summary>
/// <remarks>
/// The endpoint and signing region come from the data centre, the volume ID is the
/// bucket, and the <strong>S3 key</strong> is the credential — not the account API key.
///
/// <see cref="Mounted"/> is a store attached to the running container at a fixed path:
/// reachable in place, so no key crosses processes at all.
/// </remarks>
public sealed record RentedStoreHandle(
    System.Uri Endpoint,
    string Bucket,
    string Region,
    string Prefix,
    bool Mounted,
    S3CompatibleKey Key)
{
    /// <summary>
    /// Redeclaring the positional property replaces the generated one, so the value is checked and
    /// trimmed at construction; a blank bucket throws ArgumentException.
    /// </summary>
    public string Bucket { get; } = Required(Bucket, nameof(Bucket));

    public string Region { get; } = Required(Region, nameof(Region));

    /// <summary>
    /// Whitespace is trimmed first, then slashes, so " /calletec/ " becomes "calletec"; a prefix of
    /// only slashes passes the blank check and ends up empty.
    /// </summary>
    public string Prefix { get; } = Required(Prefix, nameof(Prefix)).Trim('/');

    public System.Uri Endpoint { get; } = Endpoint ?? throw new ArgumentNullException(nameof(Endpoint));

    /// <summary>
    /// The handle a store hands a subprocess: data-centre-derived endpoint and signing
    /// region, the volume ID as the bucket, the S3 key beside it — or, for a mounted
    /// store, no key at all.
    /// </summary>
    public static RentedStoreHandle For(RentedRunStore store, S3CompatibleKey key)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Every store handle uses the fixed prefix "calletec", so all objects a subprocess touches
        // sit under that prefix in the volume's bucket.
        return new RentedStoreHandle(
            RunPodS3Api.EndpointFor(store.DataCentre),
            store.VolumeId,
            RunPodS3Api.RegionFor(store.DataCentre),
            "calletec",
            store.Mounted,
            // A mounted store is its own directory: no key exists and none crosses
            // processes.
            store.Mounted ? S3CompatibleKey.None : key);
    }

    private static string Required(string value, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, name);
        return value.Trim();
    }
}
