/*
 * Reads the RunPod account's balance when asked and keeps the last reading: no account key gives
 * NoAccountKey without a call, a refusal keeps RunPod's words, no answer gives Unreachable.
 * Changed is raised on the UI thread after every new reading. OpenBilling opens RunPod's billing
 * page, where credit is added; nothing here pays.
 */
using DradeDor.Licensing;
using DradeDor.Navigation;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Account;

namespace DradeDor.Sections.CloudGpu;

/// <summary>The RunPod balance, read off the owner's account.</summary>
public sealed class RunPodCredit
{
    public static readonly Uri BillingPage = new("https://www.runpod.io/console/user/billing");

    private readonly IRunPodAccountApi _account;
    private readonly IProviderKeyStore? _keys;
    private readonly ILinkLauncher? _links;
    private readonly IUiDispatcher? _dispatcher;
    private readonly TimeProvider _clock;

    public RunPodCredit(
        IRunPodAccountApi account,
        IProviderKeyStore? keys = null,
        ILinkLauncher? links = null,
        IUiDispatcher? dispatcher = null,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(account);
        _account = account;
        _keys = keys;
        _links = links;
        _dispatcher = dispatcher;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Raised after each new reading.</summary>
    public event EventHandler? Changed;

    /// <summary>The last reading; NotRead until the first read.</summary>
    public RunPodCreditReading Last { get; private set; } = RunPodCreditReading.NotRead;

    /// <summary>Whether there is a page to add credit on.</summary>
    public bool CanAddCredit => _links is not null;

    /// <summary>Reads the balance and keeps it as <see cref="Last" />.</summary>
    public async Task<RunPodCreditReading> ReadAsync(CancellationToken cancellationToken = default)
    {
        RunPodCreditReading reading;
        if (_keys is not null && !_keys.Presence(ProviderKeyKind.Provisioning).IsSet)
        {
            reading = RunPodCreditReading.NoAccountKey;
        }
        else
        {
            Keep(RunPodCreditReading.NotRead with { State = RunPodCreditState.InFlight });
            try
            {
                var balance = await _account.GetBalanceUsdAsync(cancellationToken).ConfigureAwait(false);
                reading = RunPodCreditReading.Read(balance, _clock.GetUtcNow());
            }
            catch (RunPodException ex) when (ex.Failure is RunPodFailure.Unreachable)
            {
                reading = RunPodCreditReading.Unreachable;
            }
            catch (RunPodException ex)
            {
                reading = RunPodCreditReading.Refused(ex.Detail ?? ex.Message);
            }
            catch (HttpRequestException)
            {
                reading = RunPodCreditReading.Unreachable;
            }
        }
        Keep(reading);
        return reading;
    }

    /// <summary>Opens RunPod's billing page in the browser.</summary>
    public void OpenBilling() => _links?.TryOpen(BillingPage);

    private void Keep(RunPodCreditReading reading)
    {
        void Apply()
        {
            Last = reading;
            Changed?.Invoke(this, EventArgs.Empty);
        }
        if (_dispatcher is null || _dispatcher.CheckAccess())
            Apply();
        else
            _dispatcher.Post(Apply);
    }
}
