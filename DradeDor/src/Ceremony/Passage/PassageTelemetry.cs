/*
 * What the passage traces and counts: the first look's span under one source, tagged with how it
 * ended, and a counter of how each compare came out.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace DradeDor.Ceremony.Passage;

internal static class PassageTelemetry
{
    /// <summary>The source the passage's activities are made under.</summary>
    public static readonly ActivitySource Source = new("Calletec.Passage");

    private static readonly Meter Meter = new("Calletec.Passage");

    private static readonly Counter<long> CompareOutcomes = Meter.CreateCounter<long>("passage.compare.outcomes");

    /// <summary>The tag that carries how a first look ended.</summary>
    public const string OutcomeTag = "passage.first_light.outcome";

    /// <summary>Tags the span with the first look's result; a fault also marks the span's status.</summary>
    public static void RecordOutcome(Activity? span, FirstLightResult result)
    {
        span?.SetTag(OutcomeTag, result.ToString());
        if (result == FirstLightResult.Faulted)
        {
            span?.SetStatus(ActivityStatusCode.Error);
        }
    }

    /// <summary>Counts one compare by how many of its pictures came back.</summary>
    public static void RecordCompareOutcome(CompareOutcome outcome)
        => CompareOutcomes.Add(1, new KeyValuePair<string, object?>("outcome", outcome.ToString()));
}
