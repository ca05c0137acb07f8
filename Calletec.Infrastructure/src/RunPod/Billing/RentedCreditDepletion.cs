/*
 * Watches a rented run's account balance and turns a short balance into a pause reading. For each
 * job, the monitor spaces reads by BalancePollInterval, and it reads only while the run is in its
 * Running stage and not already credit-paused. Each due read gets the available balance from the
 * cloud provider. It passes that balance, the run's measured running time and the hourly rate to
 * the pure RentedCreditDepletionPolicy, which decides whether to pause and by how much the balance
 * falls short. RentedCreditPauseCopy builds the operator wording from those same figures.
 */
using System.Collections.Concurrent;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Hostinger;
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.RunPod.Billing;

/// <summary>
/// The credit-depletion watch: while the rented run's endpoint runs and the
/// balance no longer covers it, the run pauses at the checkpoint — never a
/// silent overdraft.
/// </summary>
public sealed class RentedCreditDepletionMonitor
{
    private readonly ICloudProvider _provider;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Holds the time each job's balance was last read. A job with no entry is due at once; entries
    /// are written by ReadIfDueAsync and never removed here.
    /// </summary>
    private readonly ConcurrentDictionary<JobId, DateTimeOffset> _lastBalanceReadByJob = new();

    /// <summary>Builds the monitor over the portal balance surface and the schedule clock.</summary>
    public RentedCreditDepletionMonitor(ICloudProvider provider, TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(clock);
        _provider = provider;
        _clock = clock;
    }

    /// <summary>
    /// True exactly when the run is in its running stage, is not already
    /// paused, and the 60-second schedule is due.
    /// </summary>
    public bool IsBalancePollDue(JobId jobId, JobProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        // A run that is not running, or is already paused for credit, is never polled, so a paused
        // run does not pile up further readings.
        if (progress.RentedStage != RentedRunStage.Running || progress.CreditPaused)
        {
            return false;
        }

        var now = _clock.GetUtcNow();
        // The interval check uses >=, so with a last read at t, a call at t+59s is not due and a
        // call at t+60s is.
        return !_lastBalanceReadByJob.TryGetValue(jobId, out var last)
            || now - last >= RentedCreditDepletionPolicy.BalancePollInterval;
    }

    /// <summary>
    /// Reads the available balance when due; an unavailable balance reads
    /// nothing (the run stays unpaused).
    /// </summary>
    /// <returns>The pause reading, or null when the run should continue.</returns>
    public async Task<CreditDepletionReading?> ReadIfDueAsync(
        JobId jobId,
        JobProgress progress,
        decimal hourlyRateUsd,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(progress);
        if (!IsBalancePollDue(jobId, progress))
        {
            return null;
        }

        // The read time is stamped before the provider call. An unavailable balance, a
        // cancellation or a thrown error therefore still waits a full interval before the next
        // attempt.
        _lastBalanceReadByJob[jobId] = _clock.GetUtcNow();

        decimal balance;
        try
        {
            balance = await _provider
                .GetAvailableBalanceUsdAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HostingerException ex) when (ex.IsBalanceUnavailable)
        {
            // An unavailable balance is treated as no reading, so the run keeps going and is not
            // paused on missing data.
            return null;
        }

        // Running time is read once so that the pause decision and the shortfall figure use the
        // same duration.
        var runningMilliseconds = progress.RunningMilliseconds;
        if (!RentedCreditDepletionPolicy.ShouldPause(
            balance,
            hourlyRateUsd,
            runningMilliseconds))
        {
            return null;
        }

        // The resume point is the recommended checkpoint if there is one, otherwise the last
        // recorded checkpoint. It is null when neither exists.
        return new CreditDepletionReading(
            balance,
            RentedCreditDepletionPolicy.ShortfallUsd(balance, hourlyRateUsd, runningMilliseconds),
            progress.RecommendedCheckpoint ?? progress.Checkpoints.LastOrDefault());
    }
}

/// <summary>
/// One balance reading that pauses the run: what the account holds, what a
/// resume costs short of it, and the named checkpoint the resume continues from.
/// </summary>
/// <param name="AvailableBalanceUsd">The portal balance at the reading.</param>
/// <param name="ShortfallUsd">Cost beyond that balance; display only.</param>
/// <param name="Checkpoint">The named resumable checkpoint to continue from.</param>
public sealed record CreditDepletionReading(
    decimal AvailableBalanceUsd,
    decimal ShortfallUsd,
    string? Checkpoint);

/// <summary>
/// The pure depletion predicate: the balance must cover the measured running
/// time plus one buffer at the hourly rate.
/// </summary>
public static class RentedCreditDepletionPolicy
{
    /// <summary>One cost unit: the pause lands with at least this much to spare.</summary>
    public static readonly TimeSpan BillingBuffer = TimeSpan.FromMinutes(1);

    /// <summary>The poll cadence while the endpoint runs.</summary>
    public static readonly TimeSpan BalancePollInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// True when the balance cannot cover what the run has already billed plus
    /// one more buffer: continuing would overdraw the account.
    /// </summary>
    public static bool ShouldPause(
        decimal availableBalanceUsd,
        decimal hourlyRateUsd,
        long runningMilliseconds)
    {
        // A zero or negative rate never pauses, and ShortfallUsd returns zero for the same case,
        // so the two stay consistent.
        if (hourlyRateUsd <= 0m)
        {
            return false;
        }

        // The amount required is the cost of the time already run plus the cost of one
        // BillingBuffer at the same rate, both priced by RunPodCost.ComputeCost.
        var required = RunPodCost.ComputeCost(
            TimeSpan.FromMilliseconds(runningMilliseconds),
            hourlyRateUsd) + RunPodCost.ComputeCost(BillingBuffer, hourlyRateUsd);
        // The comparison is strict, so a balance exactly equal to the required amount lets the run
        // continue.
        return availableBalanceUsd < required;
    }

    /// <summary>The shortfall display needs: what the required amount is over the balance.</summary>
    public static decimal ShortfallUsd(
        decimal availableBalanceUsd,
        decimal hourlyRateUsd,
        long runningMilliseconds)
    {
        if (hourlyRateUsd <= 0m)
        {
            return 0m;
        }

        var required = RunPodCost.ComputeCost(
            TimeSpan.FromMilliseconds(runningMilliseconds),
            hourlyRateUsd) + RunPodCost.ComputeCost(BillingBuffer, hourlyRateUsd);
        // The result is clamped at zero for a covering balance. When ReadIfDueAsync calls this,
        // ShouldPause has already returned true, so the shortfall is positive there.
        return Math.Max(0m, required - availableBalanceUsd);
    }
}

/// <summary>
/// The pause copy, kept in one place so every surface prints the same words.
/// </summary>
public static class RentedCreditPauseCopy
{
    /// <summary>Where the pause points to top up.</summary>
    public const string OpenCloudGpuRemedy = "Open Cloud GPU to see your balance.";

    /// <summary>
    /// The notice a paused run's panel shows: the known credit and what to add
    /// before choosing Resume.
    /// </summary>
    public static string PauseNotice(decimal shortfallUsd, decimal availableUsd)
        => $"This run paused because your RunPod balance ran out. "
            + $"The account holds {RunPodCost.FormatAvailable(availableUsd)}. "
            + $"Add {RunPodCost.FormatRequired(shortfallUsd)} in RunPod, then choose Resume. "
            + "Nothing completed so far is lost; the latest checkpoint is kept.";

    /// <summary>
    /// The refusal when Resume finds the balance still short: what the account
    /// holds and what more it needs.
    /// </summary>
    public static string StillShort(decimal shortfallUsd, decimal availableUsd)
        => $"The account still holds {RunPodCost.FormatAvailable(availableUsd)}. "
            + $"Add {RunPodCost.FormatRequired(shortfallUsd)} in RunPod before resuming.";
}
