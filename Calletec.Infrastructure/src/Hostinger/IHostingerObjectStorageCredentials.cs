namespace Calletec.Infrastructure.Hostinger;

using Calletec.Infrastructure.RunPod;

/// <summary>
/// Account-level Hostinger object-storage credential read: one
/// account-level rust-fs credential pair, kept apart from the per-run
/// object-storage credentials a user brings themselves.
/// </summary>
public interface IHostingerObjectStorageCredentials
{
    /// <summary>True when the account-level rust-fs S3 credential pair is stored.</summary>
    bool HasCredentials { get; }

    /// <summary>
    /// The account-level rust-fs credential pair, or
    /// <see cref="S3CompatibleKey.None"/> when either field is absent — one
    /// absent field is treated as "missing", never as a usable half-pair
    /// padded with an empty string.
    /// </summary>
    S3CompatibleKey GetRustFs();
}
