namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// Reads the credential's available Hostinger cloud balance.
///
/// Authenticated by
/// <see cref="IHostingerCredentialStore.GetApiToken"/>, never a caller-supplied
/// raw secret.
/// </summary>
public interface IHostingerAccountApi
{
    /// <summary>
    /// Available balance in USD, named so a caller never receives an unlabelled
    /// foreign-currency number dressed up as a dollar figure.
    /// </summary>
    Task<decimal> GetBalanceUsdAsync(CancellationToken cancellationToken = default);
}
