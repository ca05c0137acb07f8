/*
 * Holds the cloud bearer token and, optionally, the account address and install id. The optional
 * members default to reporting absence with a null out value and to ignoring writes, so an
 * implementation that does not override them keeps neither value.
 */
namespace Calletec.Infrastructure.Cloud;

/// <summary>Secure cloud bearer in OS credential store.</summary>
public interface ICalletecCloudCredentialStore
{
    bool HasBearerToken { get; }
    bool TryReadBearerToken(out string token);
    void StoreBearerToken(string token);
    void Clear();

    /// <summary>The signed-in account's address, when stored. Optional,
    /// default absent.</summary>
    bool TryReadAccount(out string account) { account = null; return false; }
    void StoreAccount(string account) { }

    /// <summary>The supplier's install id, when stored. Optional, like
    /// <see cref="TryReadAccount"/>.</summary>
    bool TryReadInstallId(out string installId) { installId = null; return false; }
    void StoreInstallId(string installId) { }
}
