/*
 * Keeps the Hostinger withdraw flag fresh while the app runs: at start and then every
 * RefreshInterval it asks the withdraw store to read the flag again, but only while Hostinger can
 * be chosen (an account is connected), so an install that never connects Hostinger never asks.
 * A failed read leaves the last answer in place; the next round tries again.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Calletec.Infrastructure.Hostinger;

public sealed class HostingerRemoteWithdrawRefresher : BackgroundService
{
    /// <summary>How often the flag is read again.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(30);

    private readonly IHostingerRemoteWithdrawStore _withdraw;
    private readonly IHostingerOAuthTokenStore? _tokens;
    private readonly TimeProvider _clock;

    public HostingerRemoteWithdrawRefresher(IHostingerRemoteWithdrawStore withdraw, IHostingerOAuthTokenStore? tokens, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(withdraw);
        _withdraw = withdraw;
        _tokens = tokens;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>The refresher the host starts, over the registered withdraw store and token store.</summary>
    public static IHostedService WhenSelectable(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);
        return new HostingerRemoteWithdrawRefresher(
            services.GetRequiredService<IHostingerRemoteWithdrawStore>(),
            services.GetService<IHostingerOAuthTokenStore>(),
            services.GetService<TimeProvider>());
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            if (_tokens?.IsConnected != false)
            {
                try
                {
                    await _withdraw.CheckWithdrawnAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException
                    && !stoppingToken.IsCancellationRequested)
                {
                }
            }

            try
            {
                await Task.Delay(RefreshInterval, _clock, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
