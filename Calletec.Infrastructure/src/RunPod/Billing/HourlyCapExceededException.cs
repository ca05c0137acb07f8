/*
 * Defines the exception raised when a plan's computed hourly cost is over the hourly cap; it
 * carries both figures beside the message.
 */
using System.Runtime.CompilerServices;

namespace Calletec.Infrastructure.RunPod.Billing;

/// <summary>
/// Thrown when a plan's computed hourly cost exceeds the hourly cap.
/// </summary>
public sealed class HourlyCapExceededException : InvalidOperationException
{
    /// <summary>
    /// The message is passed through as given, and the constructor does not check the two figures
    /// against each other.
    /// </summary>
    public HourlyCapExceededException(
        decimal computedHourlyUsd,
        decimal capUsdPerHour,
        string message)
        : base(message)
    {
        ComputedHourlyUsd = computedHourlyUsd;
        CapUsdPerHour = capUsdPerHour;
    }

    public decimal ComputedHourlyUsd { get; }

    public decimal CapUsdPerHour { get; }
}
