namespace Calletec.Infrastructure.RunPod.Account;

/// <summary>
/// Reads the credential's own RunPod account balance.
///
/// An interface rather than a concrete class so
/// <see cref="Settings.SettingsService.TestRunPodAsync"/> can be tested without
/// a live network.
/// </summary>
public interface IRunPodAccountApi
{
    /// <summary>
    /// Available balance in USD. RunPod's own GraphQL <c>clientBalance</c>
    /// is already plain USD, so nothing here converts or rescales it.
    ///
    /// Named in USD deliberately (rather than just "balance"), so a caller can
    /// never confuse this with a non-money RunPod quantity.
    /// </summary>
    Task<decimal> GetBalanceUsdAsync(CancellationToken cancellationToken = default);
}
