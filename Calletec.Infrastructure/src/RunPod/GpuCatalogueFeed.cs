/*
 * Reads RunPod's GPU catalogue with the account key, each read through a fresh control client,
 * and groups the cards into pools: each pool quotes its highest serverless (flex) price and its
 * best availability, and lists every card in it. No key reads as AccountNotConnected; a refusal
 * becomes a Failed read carrying RunPod's words, never an exception.
 */
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Each ReadAsync reads the key and builds a control client anew, so a key saved or removed between
/// reads takes effect on the next one.
/// </summary>
public sealed class GpuCatalogueFeed : IGpuCatalogueFeed
{
    private readonly IProviderKeyStore _keys;
    private readonly TimeProvider _clock;
    private readonly Func<RunPodApiKey, IRunPodControlApi> _control;

    public GpuCatalogueFeed(IProviderKeyStore keys, TimeProvider clock, Func<RunPodApiKey, IRunPodControlApi> control)
    {
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(control);
        _keys = keys;
        _clock = clock;
        _control = control;
    }

    public async Task<GpuCatalogueResult> ReadAsync(
        IReadOnlyList<string>? excludedTypes = null,
        CancellationToken cancellationToken = default)
    {
        var key = _keys.GetRunPod(ProviderKeyKind.Provisioning);
        if (!key.HasValue)
            return GpuCatalogueResult.AccountNotConnected();

        // The factory's client is disposed in finally only when it implements IDisposable. Only
        // RunPodException is turned into a result, so cancellation and other exceptions reach the
        // caller.
        var client = _control(key);
        try
        {
            var types = await client.ListGpuTypesAsync(includeAvailability: true, cancellationToken).ConfigureAwait(false);
            // The fetch time is taken after the list arrives, and it stamps both the reading and
            // every pool quote.
            return GpuCatalogueResult.Ready(ReadingOf(types, excludedTypes, _clock.GetUtcNow()));
        }
        catch (RunPodException refused)
        {
            return GpuCatalogueResult.FromFailure(refused);
        }
        finally
        {
            (client as IDisposable)?.Dispose();
        }
    }

    /// <summary>The catalogue grouped into pools, leaving out the excluded card types.</summary>
    public static GpuCatalogueReading ReadingOf(
        IReadOnlyList<RunPodGpuType> types, IReadOnlyList<string>? excludedTypes, DateTimeOffset fetchedAt)
    {
        ArgumentNullException.ThrowIfNull(types);
        // Exclusions match card ids case-insensitively; a null list excludes nothing.
        var excluded = new HashSet<string>(excludedTypes ?? [], StringComparer.OrdinalIgnoreCase);
        // Cards with a blank pool are dropped. Pool names are trimmed and grouped
        // case-insensitively, so "A100 " and "a100" share one pool, named as its first card spells
        // it after trimming.
        var pools = types
            .Where(type => !string.IsNullOrWhiteSpace(type.Pool) && !excluded.Contains(type.Id))
            .GroupBy(type => type.Pool.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(pool =>
            {
                var cards = pool.Select(type => new GpuPoolMember(
                        type.Id, type.Name, type.Memory, type.Price?.Flex, type.Availability, type.DataCenters))
                    .ToList();
                // Cards without a flex price are left out of the quote rather than counted as
                // zero. Example: flex prices 1.19, none and 2.09 give a pool price of 2.09 and
                // Measured; a pool with no flex price at all gets null and Unmeasured.
                var prices = cards.Select(card => card.ServerlessPricePerHour).OfType<decimal>().ToList();
                // Pool availability is the greatest card availability by the enum's ordering.
                return new GpuPoolQuote(
                    pool.Key,
                    cards,
                    prices.Count == 0 ? null : prices.Max(),
                    cards.Select(card => card.Availability).DefaultIfEmpty(RunPodAvailability.Unknown).Max(),
                    prices.Count == 0 ? GpuPoolMeasurement.Unmeasured : GpuPoolMeasurement.Measured,
                    fetchedAt);
            })
            .ToList();
        return new GpuCatalogueReading(fetchedAt, pools);
    }
}

/// <summary>Reads RunPod's data centres with the account key; no key reads as AccountNotConnected.</summary>
public sealed class DataCenterCatalogueFeed : IDataCenterCatalogueFeed
{
    private readonly IProviderKeyStore _keys;
    private readonly TimeProvider _clock;
    private readonly Func<RunPodApiKey, IRunPodControlApi> _control;

    public DataCenterCatalogueFeed(IProviderKeyStore keys, TimeProvider clock, Func<RunPodApiKey, IRunPodControlApi> control)
    {
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(control);
        _keys = keys;
        _clock = clock;
        _control = control;
    }

    /// <summary>
    /// Same shape as GpuCatalogueFeed.ReadAsync: the key is read per call, the client is disposed
    /// afterwards, and only a RunPodException becomes a Failed or AccountNotConnected result.
    /// </summary>
    public async Task<DataCenterCatalogueResult> ReadAsync(CancellationToken cancellationToken = default)
    {
        var key = _keys.GetRunPod(ProviderKeyKind.Provisioning);
        if (!key.HasValue)
            return DataCenterCatalogueResult.AccountNotConnected();

        var client = _control(key);
        try
        {
            var dataCenters = await client.ListDataCentersAsync(cancellationToken).ConfigureAwait(false);
            // The reading is stamped after the list returns, and the list is passed on as the
            // control client gave it, without filtering.
            return DataCenterCatalogueResult.Ready(new DataCenterCatalogueReading(_clock.GetUtcNow(), dataCenters));
        }
        catch (RunPodException refused)
        {
            return DataCenterCatalogueResult.FromFailure(refused);
        }
        finally
        {
            (client as IDisposable)?.Dispose();
        }
    }
}
