/*
 * The time lines a Calletec Cloud job shows: the quote before it starts, a held line while it
 * waits for a machine, and a running line while it runs. Times are the local clock's.
 */
using System.Globalization;
using Calletec.Core.Cloud;

namespace DradeDor.Sections.CloudGpu;

/// <summary>The wording of a Calletec Cloud job's time.</summary>
public static class CalletecCloudTimeCopy
{
    /// <summary>"Estimated: about 6 minutes, ready by 14:32." or null without an estimate.</summary>
    public static string? EstimateLine(string task, CalletecCloudEstimate? estimate, DateTimeOffset now) =>
        estimate is null
            ? null
            : string.Create(CultureInfo.CurrentCulture,
                $"Estimated for {task}: about {Span(estimate.Median)}, ready by {Clock(now + estimate.NineInTen)}.");

    /// <summary>The line while the job waits for a machine.</summary>
    public static string HeldLine(string task, CalletecCloudEstimate? estimate, DateTimeOffset pressedAt, DateTimeOffset? heldUntil, DateTimeOffset now)
    {
        var waited = now - pressedAt;
        var line = string.Create(CultureInfo.CurrentCulture,
            $"Waiting for a free machine for {task} since {Clock(pressedAt)} ({Span(waited)}).");
        if (heldUntil is { } until)
            line += string.Create(CultureInfo.CurrentCulture, $" It is held until {Clock(until)} at the latest.");
        return line;
    }

    /// <summary>The line while the job runs.</summary>
    public static string RunningLine(string task, CalletecCloudEstimate? estimate, DateTimeOffset since, DateTimeOffset now)
    {
        var running = now - since;
        return estimate is null
            ? string.Create(CultureInfo.CurrentCulture, $"Making {task} for {Span(running)}.")
            : string.Create(CultureInfo.CurrentCulture,
                $"Making {task} for {Span(running)}, about {Span(estimate.Median)} in all.");
    }

    private static string Clock(DateTimeOffset at) => at.ToString("t", CultureInfo.CurrentCulture);

    private static string Span(TimeSpan span) => span.TotalMinutes < 1
        ? "under a minute"
        : span.TotalMinutes < 2 ? "1 minute"
        : string.Create(CultureInfo.CurrentCulture, $"{(int)Math.Round(span.TotalMinutes)} minutes");
}
