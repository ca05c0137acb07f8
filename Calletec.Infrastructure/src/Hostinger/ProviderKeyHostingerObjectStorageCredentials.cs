/*
 * The S3 key of the object storage on the owner's Hostinger server, kept in the provider key
 * store beside the other provider keys and read when asked.
 */
using Calletec.Infrastructure.RunPod;

namespace Calletec.Infrastructure.Hostinger;

public sealed class ProviderKeyHostingerObjectStorageCredentials : IHostingerObjectStorageCredentials
{
    private readonly IProviderKeyStore _keys;

    public ProviderKeyHostingerObjectStorageCredentials(IProviderKeyStore keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        _keys = keys;
    }

    public bool HasCredentials => _keys.GetS3().HasValue;

    public S3CompatibleKey GetRustFs() => _keys.GetS3();
}
