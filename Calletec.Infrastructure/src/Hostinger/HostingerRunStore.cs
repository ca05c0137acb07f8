/*
 * A rented run's store on the Hostinger server's S3-compatible object storage: the bucket and the
 * key prefix the run's objects live under. Its handle is what a subprocess needs to reach it.
 */
using Calletec.Infrastructure.RunPod;

namespace Calletec.Infrastructure.Hostinger;

/// <summary>A run's store on the server's object storage.</summary>
public sealed record HostingerRunStore(string Bucket, string Prefix);

/// <summary>What a subprocess needs to reach a Hostinger store: the endpoint, bucket, signing region, prefix and key.</summary>
public sealed record HostingerStoreHandle(Uri Endpoint, string Bucket, string Region, string Prefix, S3CompatibleKey Key);
