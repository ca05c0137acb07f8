/*
 * The Hostinger account as a rented run sees it. Hostinger bills a server by subscription and its
 * API states no spendable balance, so every balance read is unavailable: the costing then refuses
 * a rented submit rather than send it unpriced.
 */
namespace Calletec.Infrastructure.Hostinger;

public sealed class HostingerAccountClient : IHostingerAccountApi
{
    private readonly Func<HostingerApiKey> _token;

    public HostingerAccountClient(Func<HostingerApiKey> token, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(token);
        _token = token;
    }

    public Task<decimal> GetBalanceUsdAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromException<decimal>(new HostingerException(
            _token().HasValue
                ? "Hostinger does not say what this account can spend, so a run cannot be priced against it."
                : "No Hostinger account is connected on this computer.",
            isBalanceUnavailable: true));
    }
}
