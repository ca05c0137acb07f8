/*
 * Turns an hourly GPU price and a duration into a dollar amount, and formats amounts for display.
 * Every cost path funnels into one of the two ComputeCost overloads, which reject negative rates
 * and return zero for non-positive durations or a zero rate. FromStatus, FromTimings and
 * FromRunning wrap that amount, together with the durations and the rate, in a
 * RunPodJobCostBreakdown. The estimate overloads reuse the same arithmetic on a planned duration.
 * For display, RoundToCent rounds amounts owed up and available amounts down, and FormatCost then
 * picks two or four decimal places.
 */
using System.Globalization;
using Calletec.Core.Training;
using Calletec.Infrastructure.RunPod.Model;
using Calletec.Infrastructure.RunPod.Observability;

namespace Calletec.Infrastructure.RunPod;
//  RunPod cost calculation: pure decimal arithmetic with zero external dependencies
//  Computes execution cost from hourly rate and duration, with support for estimation.

/// <summary>Cost calculation helpers for RunPod GPU jobs.</summary>
public static class RunPodCost
{
    /// <summary>Seconds in one hour, for rate conversion.</summary>
    public const decimal SecondsPerHour = 3600m;

    /// <summary>Converts hourly rate to per-second decimal rate.</summary>
    public static decimal PerSecondRate(decimal hourlyRateUsd)
    {
        // A negative rate throws before the division. For example, $7.20 per hour gives $0.002 per
        // second.
        ThrowIfRateNegative(hourlyRateUsd);
        return hourlyRateUsd / SecondsPerHour;
    }

    /// <summary>
    /// Rejects impossible GPU pricing before it can enter an experiment's
    /// immutable total. A rate is money spent per hour; a negative value is a
    /// credit, not something an execution can owe.
    /// </summary>
    private static void ThrowIfRateNegative(decimal hourlyRateUsd)
    {
        if (hourlyRateUsd < 0m)
            throw new ArgumentOutOfRangeException(nameof(hourlyRateUsd), hourlyRateUsd, "Hourly rate cannot be negative.");
    }

    /// <summary>Computes cost in USD for a running or completed duration.</summary>
    public static decimal ComputeCost(TimeSpan executionDuration, decimal hourlyRateUsd)
    {
        ThrowIfRateNegative(hourlyRateUsd);

        // A zero or negative duration costs nothing. The rate check above still runs first, so a
        // negative rate throws even when there is no duration.
        if (executionDuration <= TimeSpan.Zero || hourlyRateUsd == 0m)
            return 0m;

        // Multiplying before dividing by TicksPerHour keeps decimal precision. For example, 90
        // minutes is 54,000,000,000 ticks; times $2 that is 108,000,000,000, and divided by
        // 36,000,000,000 it gives $3.
        return (decimal)executionDuration.Ticks * hourlyRateUsd
             / TimeSpan.TicksPerHour;
    }

    /// <summary>Computes cost from milliseconds (integer precision from RunPod API).</summary>
    public static decimal ComputeCost(int? executionMilliseconds, decimal hourlyRateUsd)
    {
        ThrowIfRateNegative(hourlyRateUsd);

        // A null millisecond count, or one of zero or below, costs nothing.
        if (executionMilliseconds is null or <= 0 || hourlyRateUsd == 0m)
            return 0m;

        // An int times a decimal is a decimal, so the product is computed in decimal. For example,
        // 1,800,000 ms at $3/hr is 5,400,000 / 3,600,000 = $1.50.
        return executionMilliseconds.Value * hourlyRateUsd
             / (SecondsPerHour * 1000m);
    }

    /// <summary>Computes a complete breakdown from a job status observation.</summary>
    public static RunPodJobCostBreakdown FromStatus(RunPodJobStatus status, decimal hourlyRateUsd)
    {
        ArgumentNullException.ThrowIfNull(status);

        // Missing queue or run times count as zero, so a status with no run time yet prices at $0.
        var queued = status.Queued ?? TimeSpan.Zero;
        var ran = status.Ran ?? TimeSpan.Zero;
        // Only the run time is charged. Queued time appears in the breakdown but adds nothing to
        // the cost.
        var cost = ComputeCost(ran, hourlyRateUsd);

        return new RunPodJobCostBreakdown(
            QueuedDuration: queued,
            ExecutionDuration: ran,
            HourlyRateUsd: hourlyRateUsd,
            TotalCostUsd: cost,
            IsTerminal: status.IsTerminal);
    }

    /// <summary>Computes a cost breakdown from RunPod execution timings.</summary>
    public static RunPodJobCostBreakdown FromTimings(
        ObservedJobTimings timings,
        decimal hourlyRateUsd)
    {
        ArgumentNullException.ThrowIfNull(timings);

        // DelayTime and ExecutionTime are read as milliseconds, and a missing value becomes zero.
        var queued = timings.DelayTime.HasValue
            ? TimeSpan.FromMilliseconds(timings.DelayTime.Value)
            : TimeSpan.Zero;
        var execution = timings.ExecutionTime.HasValue
            ? TimeSpan.FromMilliseconds(timings.ExecutionTime.Value)
            : TimeSpan.Zero;
        var cost = ComputeCost(execution, hourlyRateUsd);

        // The result is always marked non-terminal, whatever the timings hold.
        return new RunPodJobCostBreakdown(
            QueuedDuration: queued,
            ExecutionDuration: execution,
            HourlyRateUsd: hourlyRateUsd,
            TotalCostUsd: cost,
            IsTerminal: false);
    }

    /// <summary>
    /// Creates a live breakdown while an execution is still running. Callers stop
    /// passing the start time after the terminal response arrives and use the
    /// recorded execution duration for the final result.
    /// </summary>
    public static RunPodJobCostBreakdown FromRunning(
        DateTimeOffset executionStartedAtUtc,
        DateTimeOffset currentUtc,
        decimal hourlyRateUsd,
        TimeSpan? queuedDuration = null)
    {
        var execution = currentUtc - executionStartedAtUtc;
        // A start time later than the current time would give a negative span. Clamping keeps the
        // breakdown from showing negative execution time; the cost would be zero either way.
        if (execution < TimeSpan.Zero)
            execution = TimeSpan.Zero;

        var queued = queuedDuration ?? TimeSpan.Zero;
        var cost = ComputeCost(execution, hourlyRateUsd);

        return new RunPodJobCostBreakdown(
            QueuedDuration: queued,
            ExecutionDuration: execution,
            HourlyRateUsd: hourlyRateUsd,
            TotalCostUsd: cost,
            IsTerminal: false);
    }

    /// <summary>Estimates cost before job submission from known duration.</summary>
    public static decimal EstimateCost(TimeSpan estimatedDuration, decimal hourlyRateUsd)
        => ComputeCost(estimatedDuration, hourlyRateUsd);

    /// <summary>Estimates a configured training plan without launching it.</summary>
    public static decimal EstimateCost(TrainingPlan plan, decimal hourlyRateUsd)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Plans estimated under one minute, including zero or negative estimates, are priced as
        // one minute. For example, 0 minutes at $6/hr estimates $0.10.
        return EstimateCost(TimeSpan.FromMinutes(Math.Max(1, plan.EstMinutes)), hourlyRateUsd);
    }

    /// <summary>
    /// Formats a required cost (from estimate or usage), rounded up to the
    /// displayed precision so it is never understated.
    /// </summary>
    public static string FormatRequired(decimal costUsd) => FormatCost(RoundToCent(costUsd, up: true));

    /// <summary>
    /// Formats an available cost (from balance), rounded down to the displayed
    /// precision so it is never overstated.
    /// </summary>
    public static string FormatAvailable(decimal costUsd) => FormatCost(RoundToCent(costUsd, up: false));

    /// <summary>
    /// Formats cost as $X.XXXX when &lt;$0.01, otherwise as $X.XX.
    /// </summary>
    public static string FormatCost(decimal costUsd)
    {
        // Negative and zero amounts both print as $0.00. FormatRequired and FormatAvailable never
        // pass a negative here, because RoundToCent maps negatives to zero.
        if (costUsd < 0m)
            return "$0.00";

        if (costUsd == 0m)
            return "$0.00";

        // Amounts under a cent keep four places so a small job does not read as free: 0.0042
        // prints as $0.0042, while 0.25 prints as $0.25. The invariant culture keeps the dot as
        // the decimal separator.
        if (costUsd < 0.01m)
            return string.Create(CultureInfo.InvariantCulture, $"${costUsd:0.0000}");

        return string.Create(CultureInfo.InvariantCulture, $"${costUsd:0.00}");
    }

    /// <summary>Rounds up or down, preserving 4 decimal places when cost is &lt;$0.01.</summary>
    private static decimal RoundToCent(decimal value, bool up)
    {
        // Zero and negative values become 0, which FormatCost shows as $0.00.
        if (value <= 0m)
            return 0m;

        if (value < 0.01m)
        {
            // Below one cent, rounding is to the ten-thousandth: 0.00123 becomes 0.0013 rounding
            // up and 0.0012 rounding down. An up-rounded 0.00999 becomes 0.01, which then formats
            // with two places as $0.01.
            var raw = value * 10_000m;
            return (up ? Math.Ceiling(raw) : Math.Floor(raw)) / 10_000m;
        }

        // Otherwise the value rounds to whole cents: 1.234 becomes 1.24 rounding up and 1.23
        // rounding down.
        var r = value * 100m;
        return (up ? Math.Ceiling(r) : Math.Floor(r)) / 100m;
    }
}

/// <summary>Immutable cost breakdown for a single RunPod job execution.</summary>
/// <param name="QueuedDuration">Time spent waiting in the queue before execution started.</param>
/// <param name="ExecutionDuration">Time the job was actively executing on a worker.</param>
/// <param name="HourlyRateUsd">GPU hourly rate in USD at time of job.</param>
/// <param name="TotalCostUsd">Computed execution cost in USD.</param>
/// <param name="IsTerminal">True if this is from a terminal observation.</param>
public sealed record RunPodJobCostBreakdown(
    TimeSpan QueuedDuration,
    TimeSpan ExecutionDuration,
    decimal HourlyRateUsd,
    decimal TotalCostUsd,
    bool IsTerminal)
{
    /// <summary>Hourly rate divided by seconds in one hour.</summary>
    public decimal PerSecondRateUsd => HourlyRateUsd / RunPodCost.SecondsPerHour;

    /// <summary>Total cost formatted for UI display.</summary>
    public string FormattedCost => RunPodCost.FormatCost(TotalCostUsd);

    /// <summary>Hourly rate formatted for UI display (2 decimal places).</summary>
    public string FormattedHourlyRate => string.Create(CultureInfo.InvariantCulture, $"${HourlyRateUsd:0.00}/hr");
}
